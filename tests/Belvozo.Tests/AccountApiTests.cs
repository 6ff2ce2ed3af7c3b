/*
 * Runs AccountApi against a local AccountServer on a free port and checks that the token from
 * signup, once set on Token, lets later calls through. It also checks that failures arrive as
 * ApiException carrying the HTTP status and a message a user can read. A repeated signup gives
 * Conflict, an unknown token gives Unauthorized, and a port with nothing listening gives a null
 * status with a hint about the connection.
 */
using System.Net;
using System.Text.Json.Nodes;
using Belvozo.Services.Account;
using Belvozo.Stubs;
using Xunit;

namespace Belvozo.Tests;

public class AccountApiTests
{
    [Fact]
    public async Task Calls_carry_the_session_and_failures_carry_a_message_for_the_user()
    {
        int port = UpdaterTests.FreePort();
        using var server = new AccountServer(port);
        var api = new AccountApi($"http://127.0.0.1:{port}/");
        // A local function builds a fresh but identical body for each call, so the second signup
        // reuses the same email and must be refused.
        JsonObject SignUp() => new()
        {
            ["email"] = "ann@example.org", ["password"] = "long enough",
            ["device"] = new JsonObject { ["id"] = "pc-1", ["name"] = "PC", ["platform"] = "windows" },
        };

        api.Token = (await api.PostAsync("/v1/auth/signup", SignUp()))["token"]!.GetValue<string>();
        var account = (await api.PostAsync("/v1/account"))["account"]!;
        Assert.Equal("ann@example.org", account["email"]!.GetValue<string>());

        var taken = await Assert.ThrowsAsync<ApiException>(() => api.PostAsync("/v1/auth/signup", SignUp()));
        Assert.Equal(HttpStatusCode.Conflict, taken.Status);
        Assert.Contains("already exists", taken.Message);

        api.Token = "no such session";
        var expired = await Assert.ThrowsAsync<ApiException>(() => api.PostAsync("/v1/account"));
        Assert.Equal(HttpStatusCode.Unauthorized, expired.Status);

        // FreePort stops its listener before returning, so nothing answers on this port; Status
        // stays null because no HTTP response ever arrived. This base URL has no trailing slash
        // while the first one has, so both forms are used.
        var offline = new AccountApi($"http://127.0.0.1:{UpdaterTests.FreePort()}");
        var unreachable = await Assert.ThrowsAsync<ApiException>(() => offline.GetAsync("/v1/app/update"));
        Assert.Null(unreachable.Status);
        Assert.Contains("internet connection", unreachable.Message);
    }
}
