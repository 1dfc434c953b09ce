using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using CymeLia.Stubs;
using Xunit;

namespace CymeLia.Tests
{
    /// <summary>
    /// Starts the stand-in web API on the address and secret of the shipped config.json.
    /// </summary>
    public sealed class StubFixture : IAsyncLifetime
    {
        /// <summary>
        /// The same config.json the launcher reads. GetApiUrl trims the slash, so the client, the
        /// stub and the payment-address check all use one base.
        /// </summary>
        public AppConfig Config { get; } = AppConfig.Load();
        /// <summary>
        /// Collects the codes the stub writes in place of sending mail. All tests in the class
        /// share this text.
        /// </summary>
        public StringWriter Mail { get; } = new();
        /// <summary>
        /// Null until xUnit calls InitializeAsync, which it does before any test in the class runs.
        /// </summary>
        public ApiStub Stub { get; private set; } = null!;

        public async Task InitializeAsync() => Stub = await ApiStub.StartAsync(Config.GetApiUrl(), Config.ApiSecret, Mail);

        public async Task DisposeAsync() => await Stub.DisposeAsync();
    }

    public sealed class ApiClientTests : IClassFixture<StubFixture>
    {
        private readonly StubFixture _fixture;
        private readonly ApiClient _api;

        public ApiClientTests(StubFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for each test, so each test gets its own client on the
            // shared server.
            _api = new ApiClient(fixture.Config.GetApiUrl(), fixture.Config.ApiSecret);
        }

        /// <summary>
        /// "u" followed by 10 hex characters gives an 11-character name that is unlikely to clash
        /// with accounts other tests left in the shared server.
        /// </summary>
        private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

        [Fact]
        public async Task RegisterRefusesTakenName()
        {
            string name = NewName();
            Assert.True((await _api.RegisterAsync(name, "pass1", "")).Success);

            var again = await _api.RegisterAsync(name, "pass2", "");
            Assert.False(again.Success);
            Assert.Equal("用户名已存在", again.Message);
        }

        [Fact]
        public async Task ChangePasswordNeedsOldPassword()
        {
            string name = NewName();
            await _api.RegisterAsync(name, "pass1", "");

            Assert.False((await _api.ChangePasswordAsync(name, "wrong", "pass2")).Success);
            Assert.True((await _api.ChangePasswordAsync(name, "pass1", "pass2")).Success);
        }

        [Fact]
        public async Task ForgottenPasswordIsResetWithMailedCode()
        {
            string name = NewName();
            await _api.RegisterAsync(name, "pass1", "a@b.cn");
            // A mismatched mail is refused before any code is made.
            Assert.False((await _api.ForgotPasswordAsync(name, "other@b.cn")).Success);
            Assert.True((await _api.ForgotPasswordAsync(name, "a@b.cn")).Success);
            // Matching on this test's own name finds its six-digit code in the shared mail text,
            // even if other tests' codes are written there too.
            string code = Regex.Match(_fixture.Mail.ToString(), $@"code for {name}: (\d+)").Groups[1].Value;

            // A wrong code is refused without being used up, so the right code still works on the
            // next call.
            Assert.False((await _api.ResetPasswordAsync(name, "wrong", "pass9")).Success);
            Assert.True((await _api.ResetPasswordAsync(name, code, "pass9")).Success);
            // Succeeds only if the reset really set the password to pass9.
            Assert.True((await _api.ChangePasswordAsync(name, "pass9", "pass1")).Success);
        }

        [Fact]
        public async Task RechargeOrderStaysUnpaidUntilPaid()
        {
            var packages = await _api.GetPackagesAsync();
            Assert.NotNull(packages);
            // Index 1 needs at least two packages in the stub's data.
            var package = packages![1];
            Assert.True(package.Id > 0 && package.Price > 0 && package.TokenAmount > 0 && package.BonusTokens > 0 && package.Name != "");
            Assert.True(await _api.CheckCharacterExistsAsync("萨尔"));
            Assert.False(await _api.CheckCharacterExistsAsync("Nobody"));

            var (order, error) = await _api.CreateOrderAsync("萨尔", package.Id);
            Assert.Null(error);
            Assert.StartsWith(_fixture.Config.GetApiUrl() + "/pay/", order!.PaymentUrl);
            Assert.Equal("UNPAID", await _api.GetOrderStatusAsync(order.OrderNo));

            // MarkPaid on the stub is the only thing that changes an order's status.
            Assert.True(_fixture.Stub.MarkPaid(order.OrderNo));
            Assert.Equal("PAID", await _api.GetOrderStatusAsync(order.OrderNo));
        }

        [Fact]
        public async Task OrderRefusalsComeBackAsMessages()
        {
            // The stub checks the package before the character, so package 1 must exist for the
            // character message to come back.
            var (order, error) = await _api.CreateOrderAsync("Nobody", 1);
            Assert.Null(order);
            Assert.Equal("角色不存在", error);

            // The stub answers an unknown order with 404, which the client turns into null.
            Assert.Null(await _api.GetOrderStatusAsync("missing"));
        }

        [Fact]
        public async Task WrongSecretIsRefused()
        {
            var api = new ApiClient(_fixture.Config.GetApiUrl(), "wrong");

            // The stub answers 401 with a success/message body. PostAsync reads that body anyway,
            // while the two queries below see the failed status and give null.
            var response = await api.RegisterAsync(NewName(), "pass1", "");
            Assert.False(response.Success);
            Assert.Equal("密钥错误", response.Message);
            Assert.Null(await api.GetPackagesAsync());
            Assert.Null(await api.CheckCharacterExistsAsync("Jaina"));
        }

        [Fact]
        public async Task UnreachableServerThrows()
        {
            // Expects nothing to answer on port 1 of the local machine, so the request fails with
            // an exception rather than a response.
            var api = new ApiClient("http://127.0.0.1:1", _fixture.Config.ApiSecret);

            await Assert.ThrowsAsync<HttpRequestException>(() => api.RegisterAsync(NewName(), "pass1", ""));
        }
    }
}
