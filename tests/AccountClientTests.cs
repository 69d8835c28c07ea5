/*
 * Drives AccountClient against a FakeHandler that records each request, so every test can check
 * both the result the client returns and the exact form body it posted. The cases cover a refused
 * login, register input checked before any request is sent, and licence keys normalised before
 * sending. They also cover a 429 turned into a retry hint, server answers the client cannot use,
 * and a network failure followed by a heartbeat with no session. Each test builds its own handler
 * and client, so no recorded request carries over between tests.
 */
using System.Net;
using AutoPT.Infrastructure;

namespace AutoPT.Tests;

public class AccountClientTests
{
    /// <summary>
    /// Passed to every AccountClient; the login test checks only that the body ends with a
    /// device_id field, not what its value is.
    /// </summary>
    private const string DeviceId = "test-device";

    [Fact]
    public async Task LoginSendsTheFormAndKeepsTheServersRefusal()
    {
        // The server answers HTTP 200 with ok false, and the test expects that refusal's message
        // and code to come back unchanged with no session stored.
        var handler = FakeHandler.Text("""{"ok":false,"code":"BAD_PASSWORD","message":"Sai mật khẩu."}""");
        using var client = new AccountClient(handler, DeviceId);

        // Padding and capitals in the user name are expected to be removed before sending: " Alice
        // " goes out as username=alice.
        var result = await client.LoginAsync(" Alice ", "secret");

        Assert.False(result.IsSuccess);
        Assert.Equal(("Sai mật khẩu.", "BAD_PASSWORD"), (result.Message, result.Code));
        Assert.Null(client.CurrentSession);
        // StartsWith because the device id comes last; the fields are expected in the order
        // action, username, password, device_id.
        Assert.StartsWith("action=login&username=alice&password=secret&device_id=", handler.Bodies.Single());
        Assert.Equal(AccountClient.Endpoint, handler.Requests.Single().RequestUri);
    }

    /// <summary>
    /// Each row breaks one local rule: a user name of two characters once trimmed, a five-character
    /// password, or a confirmation that differs from the password.
    /// </summary>
    [Theory]
    [InlineData(" ab ", "secret1", "secret1", "Tài khoản phải có ít nhất 3 ký tự.")]
    [InlineData("alice", "12345", "12345", "Mật khẩu phải dài từ 6 đến 128 ký tự.")]
    [InlineData("alice", "secret1", "secret2", "Mật khẩu nhập lại không khớp.")]
    public async Task RegisterChecksLocallyAndSendsNothing(string username, string password, string confirmation, string message)
    {
        var handler = FakeHandler.Text("""{"ok":true}""");
        using var client = new AccountClient(handler, DeviceId);

        var result = await client.RegisterAsync(username, password, confirmation, "key");

        Assert.Equal((false, message), (result.IsSuccess, result.Message));
        // The handler would have answered ok true, so an empty request list is what proves the
        // rule was checked before anything was sent.
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task RegisterAndActivateSendTheNormalizedLicence()
    {
        var handler = FakeHandler.Text("""{"ok":false,"code":"LICENSE_USED","message":"Key đã được dùng."}""");
        using var client = new AccountClient(handler, DeviceId);

        // The key " ab12 cd34 " is expected on the wire as AB12CD34, with spaces dropped and
        // letters upper-cased.
        var registered = await client.RegisterAsync("Alice", "secret1", "secret1", " ab12 cd34 ");
        var activated = await client.RegisterLicenseAsync("Alice", "secret1", "ab12");

        Assert.Equal("LICENSE_USED", registered.Code);
        Assert.Equal("Key đã được dùng.", activated.Message);
        // Bodies are compared whole and in call order; unlike login, neither register body carries
        // a device_id.
        Assert.Equal("action=register&username=alice&password=secret1&license_key=AB12CD34", handler.Bodies[0]);
        Assert.Equal("action=register_license&username=alice&password=secret1&license_key=AB12", handler.Bodies[1]);
    }

    [Fact]
    public async Task RateLimitReportsRetryAfter()
    {
        // A 429 with a Retry-After of 30 seconds and no body, so the code and the wait can only
        // come from the status and the header.
        var handler = new FakeHandler(_ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return response;
        });
        using var client = new AccountClient(handler, DeviceId);

        var result = await client.LoginAsync("alice", "secret");

        Assert.Equal(("RATE_LIMITED", TimeSpan.FromSeconds(30)), (result.Code, result.RetryAfter));
        // The expected message spells the header's wait out as a whole number of seconds.
        Assert.Equal("Quá nhiều yêu cầu. Thử lại sau 30 giây.", result.Message);
    }

    /// <summary>
    /// Rows: a 5xx is HTTP_ERROR whatever its body, even ok true; an HTML page on 200 gets an empty
    /// code and a message naming a PHP or HTML page, or names the variable LIC_DB_PASS when the
    /// page reports it missing; JSON that is not an object is invalid data; and ok true with a
    /// session_id of "short" is rejected as INVALID_SESSION.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "<html>oops</html>", "Máy chủ trả về lỗi HTTP 500.", "HTTP_ERROR")]
    [InlineData(HttpStatusCode.BadGateway, """{"ok":true}""", "Máy chủ trả về lỗi HTTP 502.", "HTTP_ERROR")]
    [InlineData(HttpStatusCode.OK, "\n<br /><b>Fatal error</b>", "Máy chủ giấy phép đang lỗi PHP hoặc trả trang HTML.", "")]
    [InlineData(HttpStatusCode.OK, "<p>Thiếu biến môi trường: LIC_DB_PASS</p>", "Máy chủ giấy phép chưa cấu hình biến môi trường LIC_DB_PASS.", "")]
    [InlineData(HttpStatusCode.OK, "[1,2]", "Máy chủ giấy phép trả dữ liệu không hợp lệ.", "")]
    [InlineData(HttpStatusCode.OK, """{"ok":true,"session":{"session_id":"short"}}""", "Máy chủ LIC không cấp phiên online hợp lệ.", "INVALID_SESSION")]
    public async Task UnusableAnswersFailWithAReadableMessage(HttpStatusCode status, string body, string message, string code)
    {
        using var client = new AccountClient(FakeHandler.Text(body, status), DeviceId);

        var result = await client.LoginAsync("alice", "secret");

        Assert.Equal((false, message, code), (result.IsSuccess, result.Message, result.Code));
        // None of these answers may leave a session behind.
        Assert.Null(client.CurrentSession);
    }

    [Fact]
    public async Task NetworkFailureAndHeartbeatWithoutSession()
    {
        // Every request throws, so the exception's message "down" is expected at the end of the
        // NETWORK_ERROR text.
        var handler = new FakeHandler(_ => throw new HttpRequestException("down"));
        using var client = new AccountClient(handler, DeviceId);

        var login = await client.LoginAsync("alice", "secret");
        var heartbeat = await client.HeartbeatAsync();

        Assert.Equal(("NETWORK_ERROR", "Không kết nối được máy chủ giấy phép: down"), (login.Code, login.Message));
        Assert.Equal(("INVALID_SESSION", "Chưa có phiên LIC online."), (heartbeat.Code, heartbeat.Message));
        // Only the login reached the handler: the heartbeat, with no session held, is expected to
        // fail locally as INVALID_SESSION without sending anything.
        Assert.Single(handler.Requests);
    }
}
