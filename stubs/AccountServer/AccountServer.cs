// STAND-IN, not the real service. A small local replacement for the vendor's account, billing and
// update server, serving exactly the calls that NetConnector's AccountApi makes, in memory, on
// 127.0.0.1 at the port given at start:
//     dotnet run --project stubs/AccountServer -- 5080
// then start NetConnector with NETCONNECTOR_API_BASE=http://127.0.0.1:5080.
// Accounts are created and signed into for real; the password-reset code is printed here instead
// of being e-mailed. Every account stays unpaid: there is no trial and no way to pay, and
// /v1/app/update never offers an update (this server holds no release key).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Belvozo.Stubs;

public sealed class AccountServer : IDisposable
{
    private const int MaxDevices = 3;

    private sealed class Account
    {
        public required string Email;
        public required byte[] Salt;
        public required byte[] Hash;
        public bool TermsAccepted;
        public string? ResetCode;
        public DateTime ResetUntil;
        public readonly List<(string Id, string Name, string Platform)> Devices = new();
    }

    private readonly HttpListener _listener = new();
    private readonly string _base;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, string DeviceId)> _sessions = new();
    private readonly object _lock = new();

    public AccountServer(int port)
    {
        _base = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_base + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: AccountServer <port>");
            return 2;
        }
        using var server = new AccountServer(port);
        Console.WriteLine($"stand-in account server on {server._base} (Ctrl+C to stop)");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }   // closed
            try { await Handle(ctx); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { ctx.Response.Close(); }
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path is "/billing/checkout" or "/billing/manage")
        {
            await Write(ctx, 200, "text/html", "<!doctype html><title>NetConnector stand-in</title>" +
                "<p>This is the stand-in account server. It takes no payments: every account stays unpaid.</p>");
            return;
        }
        JsonObject? body = null;
        if (req.HttpMethod == "POST")
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            try { body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject; } catch { }
        }
        var (status, json) = Route(req.HttpMethod + " " + path, body ?? new JsonObject(), req.Headers["Authorization"]);
        await Write(ctx, status, "application/json", json.ToJsonString());
    }

    private static async Task Write(HttpListenerContext ctx, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    private (int, JsonObject) Route(string call, JsonObject body, string? auth)
    {
        lock (_lock)
        {
            switch (call)
            {
                case "GET /v1/app/update":
                    return Ok(new JsonObject { ["update"] = null });
                case "POST /v1/auth/signup":
                {
                    var email = Text(body, "email");
                    if (!email.Contains('@')) return Error(400, "Enter a valid email address.");
                    if (Text(body, "password").Length < 8) return Error(400, "Use at least 8 characters for your password.");
                    if (_accounts.ContainsKey(email)) return Error(409, "An account with this email already exists. Sign in instead.");
                    var salt = RandomNumberGenerator.GetBytes(16);
                    var account = new Account { Email = email, Salt = salt, Hash = Hash(Text(body, "password"), salt),
                        TermsAccepted = body["termsAccepted"]?.GetValue<bool>() == true };
                    _accounts[email] = account;
                    return SignedIn(account, body);
                }
                case "POST /v1/auth/signin":
                {
                    if (!_accounts.TryGetValue(Text(body, "email"), out var account))
                        return Error(404, "There is no account with this email.");
                    if (!CryptographicOperations.FixedTimeEquals(Hash(Text(body, "password"), account.Salt), account.Hash))
                        return Error(401, "The password is not right.");
                    return SignedIn(account, body);
                }
                case "POST /v1/auth/reset-code":
                {
                    if (_accounts.TryGetValue(Text(body, "email"), out var account))
                    {
                        account.ResetCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                        account.ResetUntil = DateTime.UtcNow.AddMinutes(15);
                        Console.WriteLine($"password reset code for {account.Email}: {account.ResetCode}");
                    }
                    return Ok(new JsonObject());
                }
                case "POST /v1/auth/reset":
                {
                    if (!_accounts.TryGetValue(Text(body, "email"), out var account) || account.ResetCode is null
                        || account.ResetCode != Text(body, "code") || DateTime.UtcNow > account.ResetUntil)
                        return Error(400, "That code is not right or has expired. Ask for a new one.");
                    if (Text(body, "password").Length < 8) return Error(400, "Use at least 8 characters for your password.");
                    account.ResetCode = null;
                    account.Hash = Hash(Text(body, "password"), account.Salt);
                    return SignedIn(account, body);
                }
            }
            // Everything below needs a session.
            var token = auth is { } a && a.StartsWith("Bearer ") ? a[7..] : "";
            if (!_sessions.TryGetValue(token, out var session) || !_accounts.TryGetValue(session.Email, out var me))
                return Error(401, "Please sign in again.");
            switch (call)
            {
                case "POST /v1/account":
                    return Ok(new JsonObject { ["account"] = Describe(me, Register(me, body)) });
                case "POST /v1/auth/signout":
                    _sessions.Remove(token);
                    return Ok(new JsonObject());
                case "POST /v1/billing/checkout":
                    return Ok(new JsonObject { ["url"] = _base + "/billing/checkout" });
                case "POST /v1/billing/manage":
                    return Ok(new JsonObject { ["url"] = _base + "/billing/manage" });
                case "POST /v1/devices/remove":
                {
                    var id = Text(body, "id");
                    if (me.Devices.RemoveAll(d => d.Id == id) == 0) return Error(404, "That computer is not on this account.");
                    // Sessions of the removed computer end, except the caller's own.
                    foreach (var t in _sessions.Where(s => s.Value.Email == me.Email && s.Value.DeviceId == id && s.Key != token)
                                               .Select(s => s.Key).ToList())
                        _sessions.Remove(t);
                    return Ok(new JsonObject());
                }
                case "POST /v1/terms/accept":
                    me.TermsAccepted = true;
                    return Ok(new JsonObject { ["account"] = Describe(me, me.Devices.Any(d => d.Id == session.DeviceId)) });
                default:
                    return Error(404, "Unknown call.");
            }
        }
    }

    private (int, JsonObject) SignedIn(Account account, JsonObject body)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = (account.Email, DeviceOf(body).Id);
        return Ok(new JsonObject { ["token"] = token, ["account"] = Describe(account, Register(account, body)) });
    }

    /// <summary>Adds the caller's computer while there is room; false when the account is full.</summary>
    private static bool Register(Account account, JsonObject body)
    {
        var device = DeviceOf(body);
        if (device.Id.Length == 0) return false;
        if (account.Devices.Any(d => d.Id == device.Id)) return true;
        if (account.Devices.Count >= MaxDevices) return false;
        account.Devices.Add(device);
        return true;
    }

    private static JsonObject Describe(Account account, bool deviceRegistered) => new()
    {
        ["email"] = account.Email,
        // Never "active": this stand-in answers unpaid, always.
        ["state"] = deviceRegistered ? "needs_subscription" : "device_limit",
        ["entitlement"] = new JsonObject
        {
            ["active"] = false, ["plan"] = "none", ["willRenew"] = false,
            ["trialUntil"] = null, ["endsAt"] = null, ["paymentFailed"] = false,
        },
        ["maxDevices"] = MaxDevices,
        ["devices"] = new JsonArray(account.Devices.Select(d => (JsonNode)new JsonObject
            { ["id"] = d.Id, ["name"] = d.Name, ["platform"] = d.Platform }).ToArray()),
        ["termsAccepted"] = account.TermsAccepted,
    };

    private static (string Id, string Name, string Platform) DeviceOf(JsonObject body) =>
        (Text(body["device"] as JsonObject, "id"), Text(body["device"] as JsonObject, "name"), Text(body["device"] as JsonObject, "platform"));

    private static string Text(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static (int, JsonObject) Ok(JsonObject json) => (200, json);
    private static (int, JsonObject) Error(int status, string message) => (status, new JsonObject { ["error"] = message });
}
