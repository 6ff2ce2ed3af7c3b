/*
 * Builds compact ES256 JWTs with a test P-256 key and checks that Updater.Verify accepts a release
 * only when the header alg, the signature against the pinned SubjectPublicKeyInfo, the issuer,
 * platform, newer version, https URL and host, SHA-256 hex and size all hold. CheckAsync is then
 * pointed through an environment variable at a local AccountServer and at a closed port, and must
 * record a check time either way. FreePort here also serves the account tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belvozo.Services;
using Belvozo.Services.Account;
using Belvozo.Stubs;
using Xunit;

namespace Belvozo.Tests;

public class UpdaterTests
{
    /// <summary>
    /// One key for the whole run; Spki is its public key as base64 SubjectPublicKeyInfo, passed to
    /// Verify as the pinned key.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string Spki = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Base64url without padding, the encoding JWT segments use.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static JsonObject Payload() => new()
    {
        ["iss"] = "belvozo-release", ["plat"] = "windows", ["ver"] = "1.2.0",
        ["url"] = "https://releases.example/NetConnector-1.2.0.msi",
        ["sha256"] = new string('A', 64), ["size"] = 1000,
    };

    /// <summary>
    /// Signs the ASCII text header.body with SHA-256 and emits the raw fixed-width r and s values
    /// (IEEE P1363), the signature form ES256 uses; alg and key can be overridden to produce bad
    /// tokens.
    /// </summary>
    private static string Sign(JsonObject payload, string alg = "ES256", ECDsa? key = null)
    {
        var head = B64(Encoding.UTF8.GetBytes(new JsonObject { ["alg"] = alg, ["typ"] = "JWT" }.ToJsonString()));
        var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var sig = (key ?? Key).SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return head + "." + body + "." + B64(sig);
    }

    [Fact]
    public void A_release_signed_with_the_pinned_key_is_accepted()
    {
        // The current version is 1.1.0, so 1.2.0 counts as newer.
        var release = Updater.Verify(Sign(Payload()), "notes", "1.1.0", Spki);

        Assert.NotNull(release);
        // The uppercase hash comes back lowercased, and Notes comes from the argument, not from
        // the token.
        Assert.Equal(("1.2.0", "https://releases.example/NetConnector-1.2.0.msi", new string('a', 64), 1000L, "notes"),
            (release.Version, release.Url, release.Sha256, release.Size, release.Notes));
    }

    [Theory]
    [InlineData("alg")]
    [InlineData("signature")]
    [InlineData("iss")]
    [InlineData("plat")]
    [InlineData("older")]
    [InlineData("host")]
    [InlineData("scheme")]
    [InlineData("sha256")]
    [InlineData("size")]
    public void A_release_that_is_not_exactly_right_is_refused(string fault)
    {
        var p = Payload();
        // jwt stays null for payload faults, so those tokens are signed correctly and only their
        // content is wrong.
        string? jwt = null;
        switch (fault)
        {
            case "alg": jwt = Sign(p, "ES384"); break;
            case "signature": jwt = Sign(p, key: ECDsa.Create(ECCurve.NamedCurves.nistP256)); break;
            case "iss": p["iss"] = "someone-else"; break;
            case "plat": p["plat"] = "mac"; break;
            // A version equal to the current one is not newer and must be refused.
            case "older": p["ver"] = "1.1.0"; break;
            // This host merely begins with the expected host text.
            case "host": p["url"] = "https://releases.example.evil/NetConnector-1.2.0.msi"; break;
            case "scheme": p["url"] = "http://releases.example/NetConnector-1.2.0.msi"; break;
            // The letter g is not a hex digit.
            case "sha256": p["sha256"] = new string('g', 64); break;
            // One byte above 512 MiB.
            case "size": p["size"] = (512L << 20) + 1; break;
        }
        Assert.Null(Updater.Verify(jwt ?? Sign(p), "", "1.1.0", Spki));
    }

    [Fact]
    public async Task CheckAsync_reaches_the_stand_in_and_reports_an_unreachable_server()
    {
        int port = FreePort();
        using (new AccountServer(port))
        {
            // The base URL is set before the Updater is created and used, so it talks to the local
            // server.
            Environment.SetEnvironmentVariable(LicenseKeys.ApiBaseVariable, $"http://127.0.0.1:{port}");
            var updater = new Updater();
            await updater.CheckAsync();
            Assert.Null(updater.LastError);
            // The local server offers no update, so Available stays null and no error is recorded.
            Assert.Null(updater.Available);
            Assert.NotNull(updater.LastChecked);
        }

        Environment.SetEnvironmentVariable(LicenseKeys.ApiBaseVariable, $"http://127.0.0.1:{FreePort()}");
        var offline = new Updater();
        await offline.CheckAsync();
        Assert.NotNull(offline.LastError);
        Assert.NotNull(offline.LastChecked);
        // Cleared so later tests do not pick up this base URL.
        Environment.SetEnvironmentVariable(LicenseKeys.ApiBaseVariable, null);
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free loopback port; the listener is stopped so a server
    /// can bind that port next.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
