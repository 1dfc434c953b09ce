// Stand-in for the game server's web API, which cannot be had here; it is not the real server.
// Accounts and orders live in memory, packages and characters come from data.json, a password
// code is printed on the console in place of a mail, and no payment is ever taken: an order stays
// UNPAID unless a test calls MarkPaid.
using System.Security.Cryptography;
using System.Text.Json;

namespace CymeLia.Stubs
{
    public record AccountRequest(string Username, string? Password, string? Email, string? OldPassword, string? NewPassword, string? Code);
    public record OrderRequest(string Character, uint PackageId);
    public record Package(uint Id, string Name, decimal Price, int TokenAmount, int BonusTokens);
    public record StubData(List<Package> Packages, List<string> Characters);

    public record Order(string OrderNo, string PaymentUrl, string Character, Package Package)
    {
        public string Status { get; set; } = "UNPAID";
    }

    public sealed class ApiStub : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly object _lock = new();
        private readonly Dictionary<string, (string Password, string Email)> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Order> _orders = new();

        /// <summary>
        /// Serves on the address and secret of the launcher's own config.json, copied beside it.
        /// </summary>
        public static async Task Main()
        {
            var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json"))).RootElement;
            await using var stub = await StartAsync(settings.GetProperty("ApiUrl").GetString()!, settings.GetProperty("ApiSecret").GetString()!, Console.Out);
            await stub._app.WaitForShutdownAsync();
        }

        public static async Task<ApiStub> StartAsync(string url, string secret, TextWriter mail)
        {
            var stub = new ApiStub(url, secret, mail);
            await stub._app.StartAsync();
            return stub;
        }

        private ApiStub(string url, string secret, TextWriter mail)
        {
            var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            _app = builder.Build();

            // The payment page is opened by a browser, so only the API asks for the secret.
            _app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api") && context.Request.Headers["X-Api-Secret"] != secret)
                    await Refuse("密钥错误", 401).ExecuteAsync(context);
                else
                    await next(context);
            });

            _app.MapPost("/api/account/register", (AccountRequest r) =>
            {
                lock (_lock)
                {
                    if (!_accounts.TryAdd(r.Username, (r.Password ?? "", r.Email ?? "")))
                        return Refuse("用户名已存在");
                    return Accept("注册成功");
                }
            });
            _app.MapPost("/api/account/change-password", (AccountRequest r) =>
            {
                lock (_lock)
                {
                    if (!_accounts.TryGetValue(r.Username, out var account) || account.Password != r.OldPassword)
                        return Refuse("用户名或旧密码错误");
                    _accounts[r.Username] = account with { Password = r.NewPassword ?? "" };
                    return Accept("密码修改成功");
                }
            });
            _app.MapPost("/api/account/forgot-password", (AccountRequest r) =>
            {
                lock (_lock)
                {
                    if (!_accounts.TryGetValue(r.Username, out var account) || account.Email == ""
                        || !account.Email.Equals(r.Email, StringComparison.OrdinalIgnoreCase))
                        return Refuse("用户名与注册邮箱不匹配");
                    string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    _codes[r.Username] = code;
                    mail.WriteLine($"[mail to {account.Email}] code for {r.Username}: {code}");
                    return Accept("验证码已发送");
                }
            });
            _app.MapPost("/api/account/reset-password", (AccountRequest r) =>
            {
                lock (_lock)
                {
                    // A code is good for one reset only.
                    if (!_codes.TryGetValue(r.Username, out var code) || code != r.Code)
                        return Refuse("验证码错误");
                    _codes.Remove(r.Username);
                    _accounts[r.Username] = _accounts[r.Username] with { Password = r.NewPassword ?? "" };
                    return Accept("密码重置成功");
                }
            });

            _app.MapGet("/api/packages", () => data.Packages);
            _app.MapGet("/api/characters/{name}", (string name) => data.Characters.Contains(name, StringComparer.OrdinalIgnoreCase));
            _app.MapPost("/api/orders", (OrderRequest r) =>
            {
                var package = data.Packages.Find(p => p.Id == r.PackageId);
                if (package == null)
                    return Refuse("套餐不存在");
                if (!data.Characters.Contains(r.Character, StringComparer.OrdinalIgnoreCase))
                    return Refuse("角色不存在");
                string orderNo = Guid.NewGuid().ToString("N");
                var order = new Order(orderNo, $"{url.TrimEnd('/')}/pay/{orderNo}", r.Character, package);
                lock (_lock)
                    _orders[orderNo] = order;
                return Results.Json(order);
            });
            _app.MapGet("/api/orders/{orderNo}", (string orderNo) =>
            {
                lock (_lock)
                    return _orders.TryGetValue(orderNo, out var order) ? Results.Json(order) : Refuse("订单不存在", 404);
            });
            _app.MapGet("/pay/{orderNo}", (string orderNo) =>
            {
                lock (_lock)
                    return _orders.TryGetValue(orderNo, out var order)
                        ? Results.Content($"<p>订单 {order.OrderNo}：{order.Package.Name} ¥{order.Package.Price}</p><p>这是测试用的替身服务器，不收取任何款项，订单保持未支付。</p>", "text/html; charset=utf-8")
                        : Results.NotFound();
            });
        }

        /// <summary>
        /// The stand-in takes no payment; only a test marks an order paid, through this call.
        /// </summary>
        public bool MarkPaid(string orderNo)
        {
            lock (_lock)
            {
                if (!_orders.TryGetValue(orderNo, out var order))
                    return false;
                order.Status = "PAID";
                return true;
            }
        }

        public ValueTask DisposeAsync() => _app.DisposeAsync();

        private static IResult Accept(string message) => Results.Json(new { success = true, message });

        private static IResult Refuse(string message, int statusCode = 400) =>
            Results.Json(new { success = false, message }, statusCode: statusCode);
    }
}
