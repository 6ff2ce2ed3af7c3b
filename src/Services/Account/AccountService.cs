/*
 * Keeps the client side of the subscription account. Sign-in, sign-up, password reset, billing
 * links and device removal are server calls, and every answer that carries a session or an account
 * goes through Apply, which stores it, writes the file and raises the change events. State, the
 * plan text and the expiry notice are worked out on each read from that cached answer, the last
 * successful check and the clock. The constructor loads the file and starts a four-hour timer that
 * calls RefreshAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Belvozo.Services.Account;

/// <summary>What the account may use, as the server last said.</summary>
public sealed record Entitlement(bool Active, string Plan, bool WillRenew, DateTime? TrialUntil, DateTime? EndsAt, bool PaymentFailed);

/// <summary>One expiry or renewal notice; Key stays the same for one notice and changes for the next.</summary>
public sealed record ExpiryNotice(string Kind, string Key, int DaysLeft, string Title, string Message);

/// <summary>A computer that counts against the account.</summary>
public sealed record DeviceInfo(string Id, string Name, string Platform);

/// <summary>
/// The subscription account. The server decides the state; this keeps the session and the
/// server's last answer, with the time of the last successful check, in a file in the data
/// folder, so a cached Active counts at once at start. Past the offline grace without a
/// successful check the cached Active no longer counts.
/// </summary>
public sealed class AccountService : Observable
{
    public const string FileName = "account.json";
    /// <summary>
    /// Counted from the last successful check: checked at day 0, the offline notice starts once 3
    /// days or less remain (from day 11), and a cached Active stops counting after day 14.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);
    private static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(4);
    private static readonly TimeSpan NoticeWindow = TimeSpan.FromDays(3);

    /// <summary>
    /// Set by the constructor and null until then; AccountView reads it while it is built, so the
    /// service must exist first.
    /// </summary>
    public static AccountService Current { get; private set; } = null!;

    private readonly AccountApi _api = new(LicenseKeys.EffectiveApiBase);
    private readonly string _file;
    private string? _email;
    private JsonObject? _account;       // the server's last answer
    private DateTime? _lastCheck;       // UTC
    private bool _termsAsked;
    private string? _expiryKey;

    public event Action? StateChanged;
    public event Action? TermsNeeded;
    public event Action? ExpiryChanged;

    public AccountService(Dispatcher ui)
    {
        Current = this;
        _file = Path.Combine(DataDir.Current, FileName);
        Load();
        // The running program must notice a lapse.
        new DispatcherTimer(RecheckEvery, DispatcherPriority.Background, async (_, _) => await RefreshAsync(false), ui).Start();
    }

    public bool IsSignedIn => _api.Token is not null;
    public string? Email => IsSignedIn ? _email : null;
    public string Initial => Email is { Length: > 0 } e ? e[..1].ToUpperInvariant() : "";
    public bool IsActive => State == AccountState.Active;

    /// <summary>
    /// Signed in means only that a token is held, even with no cached account, which ServerState
    /// reads as NeedsSubscription. The client overrides the server in one case only: Active with
    /// the grace over becomes NeedsSubscription.
    /// </summary>
    public AccountState State => !IsSignedIn ? AccountState.SignedOut
        : ServerState == AccountState.Active && GraceOver ? AccountState.NeedsSubscription
        : ServerState;

    private AccountState ServerState => Str(_account?["state"]) switch
    {
        "active" => AccountState.Active,
        "device_limit" => AccountState.DeviceLimit,
        _ => AccountState.NeedsSubscription,
    };

    /// <summary>
    /// Never checked counts as over, so a token with no successful check never gives Active.
    /// </summary>
    private bool GraceOver => _lastCheck is not { } t || DateTime.UtcNow - t > OfflineGrace;

    public Entitlement Entitlement
    {
        get
        {
            var e = _account?["entitlement"];
            return new Entitlement(e?["active"]?.GetValue<bool>() == true, Str(e?["plan"]) ?? "none",
                e?["willRenew"]?.GetValue<bool>() == true, Date(e?["trialUntil"]), Date(e?["endsAt"]),
                e?["paymentFailed"]?.GetValue<bool>() == true);
        }
    }

    public string PlanText => State switch
    {
        AccountState.SignedOut => "Not signed in",
        AccountState.Active => Entitlement.Plan switch
        {
            "yearly" => "Yearly plan",
            "monthly" => "Monthly plan",
            "trial" => "Free trial",
            _ => "Active",
        },
        _ when ServerState == AccountState.Active => "Offline",
        _ => "No subscription",
    };

    public int MaxDevices => _account?["maxDevices"]?.GetValue<int>() ?? 0;

    public List<DeviceInfo> Devices => (_account?["devices"] as JsonArray ?? [])
        .Select(d => new DeviceInfo(Str(d?["id"]) ?? "", Str(d?["name"]) ?? "", Str(d?["platform"]) ?? ""))
        .ToList();

    public ExpiryNotice? Expiry
    {
        get
        {
            if (!IsSignedIn) return null;
            // In the grace's last days while still active (Renew checks again), and past it.
            if (ServerState == AccountState.Active && (GraceOver || _lastCheck + OfflineGrace - DateTime.UtcNow <= NoticeWindow))
            {
                // Checked 12.5 days ago, 1.5 days remain, so left is 2 and the text says "2 days";
                // once the grace is over left is 0, and the key's prefix changes, so the warning
                // and the over notice count as two notices.
                int left = DaysUntil(_lastCheck + OfflineGrace);
                return new("offline", (GraceOver ? "offline-over:" : "offline:") + _lastCheck?.ToString("yyyyMMddHHmm"), left,
                    "NetConnector can't check your subscription", GraceOver
                        ? $"NetConnector hasn't reached its server for {OfflineGrace.Days} days, so Ask to Connect is off. Connect to the internet: NetConnector checks again and turns it back on."
                        : $"Ask to Connect turns off in {Days(left)} unless NetConnector can check your subscription. Connect to the internet and click Renew.");
            }
            // The first match wins: offline, then a failed payment at any distance, then a trial
            // or a plan that won't renew within three days.
            var e = Entitlement;
            if (e.PaymentFailed)
                return new("payment", "payment:" + e.EndsAt?.ToString("yyyyMMdd"), DaysUntil(e.EndsAt),
                    "Your payment didn't go through", "Update your payment details to keep your NetConnector subscription.");
            if (e.Active && e.Plan == "trial" && e.TrialUntil is { } trial && trial - DateTime.UtcNow <= NoticeWindow)
                return new("trial", "trial:" + trial.ToString("yyyyMMdd"), DaysUntil(trial),
                    $"Your free trial ends in {Days(DaysUntil(trial))}", "Subscribe to keep Ask to Connect and your network history.");
            if (e.Active && e.Plan is "monthly" or "yearly" && !e.WillRenew && e.EndsAt is { } end && end - DateTime.UtcNow <= NoticeWindow)
                return new("ending", "ending:" + end.ToString("yyyyMMdd"), DaysUntil(end),
                    $"Your subscription ends in {Days(DaysUntil(end))}", "It won't renew. Click Renew to keep NetConnector.");
            return null;
        }
    }

    /// <summary>Asks the server for the account's state. Without <paramref name="silent"/> it
    /// never throws: a failure is logged and the cached answer stands. With it, ApiException
    /// reaches the caller.</summary>
    public async Task RefreshAsync(bool silent)
    {
        if (!IsSignedIn) return;
        // Sends this computer's device entry, as sign-in, sign-up and reset do.
        try { Apply(await _api.PostAsync("/v1/account", WithDevice(new JsonObject()))); }
        catch (Exception ex)
        {
            CrashLog.Write("account check: " + ex.Message);
            // The server no longer knows the session (signed out elsewhere, device removed).
            if (ex is ApiException { Status: HttpStatusCode.Unauthorized }) ForgetSession();
            // Raised on failure too, so views re-read State, which drops a cached Active once the
            // grace has run out.
            Changed();
            // The timer passes false, so its async handler never gets an exception.
            if (silent && ex is ApiException) throw;
        }
    }

    public async Task SignInAsync(string email, string password) =>
        Apply(await _api.PostAsync("/v1/auth/signin", WithDevice(new JsonObject { ["email"] = email, ["password"] = password })));

    public async Task SignUpAsync(string email, string password) =>
        Apply(await _api.PostAsync("/v1/auth/signup",
            WithDevice(new JsonObject { ["email"] = email, ["password"] = password, ["termsAccepted"] = true })));

    public Task SendResetCodeAsync(string email) =>
        _api.PostAsync("/v1/auth/reset-code", new JsonObject { ["email"] = email });

    public async Task ResetPasswordAsync(string email, string code, string password) =>
        Apply(await _api.PostAsync("/v1/auth/reset",
            WithDevice(new JsonObject { ["email"] = email, ["code"] = code, ["password"] = password })));

    /// <summary>
    /// An answer without a url gives an empty string, which OpenUrl rejects with an ApiException,
    /// so callers catching ApiException show that message too.
    /// </summary>
    public async Task OpenCheckoutAsync(string plan) =>
        OpenUrl(Str((await _api.PostAsync("/v1/billing/checkout", new JsonObject { ["plan"] = plan }))["url"]) ?? "");

    public async Task OpenManageSubscriptionAsync() =>
        OpenUrl(Str((await _api.PostAsync("/v1/billing/manage"))["url"]) ?? "");

    public Task RemoveDeviceAsync(string id) =>
        _api.PostAsync("/v1/devices/remove", new JsonObject { ["id"] = id });

    public async Task AcceptTermsAsync() => Apply(await _api.PostAsync("/v1/terms/accept"));

    public async Task SignOutAsync()
    {
        try { await _api.PostAsync("/v1/auth/signout"); }
        catch (ApiException ex) { CrashLog.Write("sign out: " + ex.Message); }   // signed out here either way
        ForgetSession();
        Changed();
    }

    /// <summary>Opens a web page in the browser.</summary>
    public static void OpenUrl(string url)
    {
        // Only an absolute http or https address is handed on; anything else, including an empty
        // string, becomes an ApiException.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            throw new ApiException("The NetConnector server sent no page to open. Try again later.");
        Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    private void Apply(JsonObject res)
    {
        // The token changes only when the answer carries one, so an answer with only an account
        // keeps the session.
        if (Str(res["token"]) is { } token) _api.Token = token;
        if (res["account"] is JsonObject account)
        {
            _account = (JsonObject)account.DeepClone();
            _email = Str(account["email"]) ?? _email;
            // Only an answer with an account counts as a successful check and restarts the offline
            // grace.
            _lastCheck = DateTime.UtcNow;
        }
        Save();
        Changed();
        // A missing account or termsAccepted field counts as accepted and resets the flag; only an
        // explicit false asks.
        if (_account?["termsAccepted"]?.GetValue<bool>() == false)
        {
            // Once until it is accepted.
            if (!_termsAsked) { _termsAsked = true; TermsNeeded?.Invoke(); }
        }
        else _termsAsked = false;
    }

    /// <summary>
    /// Clearing _lastCheck means a later sign-in starts a fresh grace; the file keeps null fields,
    /// which Load reads back as signed out.
    /// </summary>
    private void ForgetSession()
    {
        _api.Token = null;
        _account = null;
        _email = null;
        _lastCheck = null;
        Save();
    }

    private void Changed()
    {
        Raise(string.Empty);
        StateChanged?.Invoke();
        // The notice, its days left or the day: App drops what it has already shown.
        var key = Expiry is { } n ? $"{n.Key}:{n.DaysLeft}:{DateTime.Today:yyyyMMdd}" : null;
        if (key == _expiryKey) return;
        _expiryKey = key;
        ExpiryChanged?.Invoke();
    }

    private JsonObject WithDevice(JsonObject body)
    {
        body["device"] = new JsonObject { ["id"] = DeviceId.Value, ["name"] = Environment.MachineName, ["platform"] = "windows" };
        return body;
    }

    /// <summary>A stable id of this computer: a hash of Windows' machine GUID.</summary>
    private static readonly Lazy<string> DeviceId = new(() =>
    {
        // Computed once per process. Without a readable MachineGuid the machine name is the seed,
        // so the id then changes if the computer is renamed.
        string seed = Environment.MachineName;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid) seed = guid;
        }
        catch { }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("NetConnector:" + seed)))[..32].ToLowerInvariant();
    });

    /// <summary>
    /// A missing file leaves everything null, so the program starts signed out; a broken file is
    /// logged and whatever was read before the failure stays.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var saved = JsonNode.Parse(File.ReadAllText(_file));
            _api.Token = Str(saved?["token"]);
            _email = Str(saved?["email"]);
            _lastCheck = Date(saved?["lastCheck"]);
            _account = saved?["account"] as JsonObject;
        }
        catch (Exception ex) { CrashLog.Write("account file: " + ex.Message); }
    }

    private void Save()
    {
        try
        {
            var saved = new JsonObject
            {
                ["token"] = _api.Token,
                ["email"] = _email,
                ["lastCheck"] = _lastCheck?.ToString("o"),
                ["account"] = _account?.DeepClone(),
            };
            File.WriteAllText(_file, saved.ToJsonString());
        }
        catch (Exception ex) { CrashLog.Write("account file: " + ex.Message); }
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Text without a zone is taken as UTC and text with an offset is converted, so every date
    /// compares with DateTime.UtcNow; the "o" text that Save writes reads back the same way.
    /// </summary>
    private static DateTime? Date(JsonNode? n) =>
        Str(n) is { } s && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    private static int DaysUntil(DateTime? t) =>
        t is { } v ? Math.Max(0, (int)Math.Ceiling((v - DateTime.UtcNow).TotalDays)) : 0;

    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";
}
