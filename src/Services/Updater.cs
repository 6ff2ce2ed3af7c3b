using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belvozo.Services.Account;

namespace Belvozo.Services;

/// <summary>
/// In-app updates. NetConnector checks in the background, runs only a VERIFIED MSI
/// (download ≤512 MiB to %SystemRoot%\Temp, then the exact SHA-256 the server signed),
/// on a fixed absolute path to msiexec under the system directory.
/// </summary>
public sealed class Updater
{
    private readonly AccountApi _api = new(LicenseKeys.EffectiveApiBase);
    /// <summary>
    /// Checks never queue: WaitAsync(0) makes a check that overlaps a running one return at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 512 × 2^20 = 536,870,912 bytes, the largest signed size that is accepted.
    /// </summary>
    private const long MaxSize = 512L << 20;
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    { ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>The version running right now, from the assembly.</summary>
    public static string CurrentVersion =>
        typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>A signed release that is newer than this build, verified against the pinned key.</summary>
    public Release? Available { get; private set; }
    public bool Busy { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastChecked { get; private set; }

    /// <summary>Raised (from any thread) whenever Available or Busy change.</summary>
    public event Action? Changed;

    public sealed record Release(string Version, string Url, string Sha256, long Size, string Notes);

    /// <summary>One check a minute after launch, then every 6h;
    /// silent whenever we're offline — the app works without us.</summary>
    public void StartBackgroundChecks() => _ = Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        while (true)
        {
            await CheckAsync();
            await Task.Delay(TimeSpan.FromHours(6));
        }
    });

    public async Task CheckAsync()
    {
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            var res = await _api.GetAsync("/v1/app/update?platform=windows&version=" + CurrentVersion);
            // Replaced on every check that gets a reply. It becomes null when there is no update
            // object or verification fails. If the call throws, the previous value stays.
            Available = res["update"] is JsonObject u
                ? Verify(u["release"]?.GetValue<string>(), u["notes"]?.GetValue<string>() ?? "",
                    CurrentVersion)
                : default;
            LastError = default;
        }
        catch (Exception ex) { LastError = ex.Message; }
        finally
        {
            LastChecked = DateTime.Now;
            // The gate is released before Changed fires, so a handler can start another check.
            _gate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A signed JWT carrying a NetConnector release, or none of it counts. This is the only
    /// thing that ever makes the app offer an install, so it checks the signature first, then
    /// who issued it and what platform it's for.
    /// </summary>
    public static Release? Verify(string? jwt, string notes, string currentVersion, string? spki = null)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return default;
        var parts = jwt.Split('.');
        if (parts.Length != 3) return default;
        try
        {
            var header = JsonDocument.Parse(LicenseToken.B64(parts[0])).RootElement;
            // The algorithm must be ES256, and this is checked before any key work.
            if (header.GetProperty("alg").GetString() is not "ES256") return default;
            var sig = LicenseToken.B64(parts[2]);
            // 64 bytes is two 32-byte P-256 integers side by side. DER-encoded signatures are
            // rejected.
            if (sig.Length != 64) return default; // raw r||s, the only accepted form
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki
                ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBYEdmQdGgulLjAqz271ni703eSOvwKu8nMgdNL+n3kneKzz3HHRf7YDYlV4m7YvXvuOzCjN75tZjZmlgUK2/0g=="), out _);
            // The signature covers the header and payload exactly as transmitted, that is, the
            // ASCII of the two base64url segments.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!ecdsa.VerifyData(signed, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return default;

            // The payload is read only after the signature checks out.
            var payload = JsonDocument.Parse(LicenseToken.B64(parts[1])).RootElement;
            if (S("iss") != "belvozo-release" || S("plat") != "windows") return default;
            var version = S("ver");
            var url = S("url");
            var sha = S("sha256");
            var size = I("size");
            // Reinstalling today's build is no upgrade; only a higher version counts,
            // and the URL must stay on the release host as an HTTPS .msi.
            if (version is null || !Version.TryParse(version, out var remote)
                || !Version.TryParse(currentVersion, out var current) || remote <= current) return default;
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
                || !u.Host.Equals(new Uri("https://releases.example").Host, StringComparison.OrdinalIgnoreCase)
                || !u.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return default;
            // 64 hex characters is 32 bytes. The value is lowercased below to match the hash
            // computed after download.
            if (sha is null || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return default;
            // A missing or non-numeric size reads as 0 and is rejected. A non-integer number makes
            // GetInt64 throw, which the catch turns into null.
            if (size <= 0L || size > MaxSize) return default;

            return new Release(version, url, sha.ToLowerInvariant(), size,
                notes.Length > 2000 ? notes[..2000] : notes);

            string? S(string n)
                => payload.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()
                    : default;

            long I(string n)
                => payload.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0L;
        }
        catch { return default; }
    }

    /// <summary>
    /// Downloads the release to %SystemRoot%\Temp, confirms the exact SHA-256 the
    /// server signed, then starts msiexec from a fixed absolute path under the
    /// system directory. Returns false (and sets LastError) if anything fails — the
    /// caller's running copy is untouched.
    /// </summary>
    public async Task<bool> DownloadAndStartInstallAsync(IProgress<double>? progress = null)
    {
        // Available is read once, so a check that replaces it cannot change the release
        // mid-download.
        var release = Available;
        if (release is null || Busy) return false;
        Busy = true; LastError = default; Changed?.Invoke();

        string? file = default;
        try
        {
            file = NewMsiPath(release.Version);
            // ResponseHeadersRead streams the body, so the size limit is enforced while reading
            // instead of after buffering it all.
            using (var res = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = new FileStream(
                    file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buf = new byte[128 << 10];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    total += n;
                    // The download stops as soon as it passes the signed size.
                    if (total > release.Size)
                        throw new InvalidDataException("The download is larger than expected.");
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    // Progress is a fraction from 0 to 1: 64 MiB of 128 MiB reports 0.5.
                    progress?.Report((double)total / release.Size);
                }
                if (total != release.Size)
                    throw new InvalidDataException("The download was incomplete.");
            }

            // The hash is taken from the closed file on disk, which is what msiexec will read.
            await using (var check = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // ToHexString returns uppercase, so it is lowercased to compare with
                // Release.Sha256.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant();
                if (hash != release.Sha256)
                    throw new InvalidDataException(
                        "The download didn't match the signed checksum, so it was not installed.");
            }

            StartInstaller(file, release.Version);
            return true;
        }
        catch (Exception ex)
        {
            // HttpClient reports its timeout as TaskCanceledException, so timeouts get the same
            // connection message as network errors.
            LastError = ex is HttpRequestException or TaskCanceledException
                ? "Couldn't download the update. Check your internet connection and try again."
                : ex.Message;
            // A partial or unverified file is removed.
            if (file is not null) try { File.Delete(file); } catch { }
            CrashLog.Write("update failed: " + ex);
            return false;
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    private static string NewMsiPath(string version)
    {
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var temp = string.IsNullOrEmpty(sys) ? "" : Path.Combine(sys, "Temp");
        if (temp.Length == 0 || !Directory.Exists(temp))
            throw new InvalidOperationException("Windows' Temp folder is missing.");
        // The GUID gives every attempt a fresh name.
        return Path.Combine(temp, $"NetConnector-Setup-{version}-{Guid.NewGuid():N}.msi");
    }

    private static void StartInstaller(string msi, string version)
    {
        var sys = Environment.SystemDirectory;
        var self = Environment.ProcessPath
                   ?? throw new InvalidOperationException("NetConnector's own path is unknown.");
        // Absolute system paths only, so a flaky environment can't redirect this. msiexec installs
        // the new binaries with /passive progress, then the app is restarted with a marker arg so the
        // new instance can show a success note, and the downloaded MSI is deleted.
        var msiexec = Path.Combine(sys, "msiexec.exe");
        // /d skips cmd AutoRun. start /wait holds the chain until msiexec exits. Each & runs the
        // next step whatever the previous exit code, so the app relaunches and the MSI is deleted
        // even if the install fails.
        var script = $"/d /c start \"\" /wait \"{msiexec}\" /i \"{msi}\" /passive /norestart"
                   + $" & start \"\" \"{self}\" --updated {version} & del /q \"{msi}\"";
        Process.Start(new ProcessStartInfo(Path.Combine(sys, "cmd.exe"), script)
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = sys });
    }
}
