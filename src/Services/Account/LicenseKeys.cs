namespace Belvozo.Services.Account;

/// <summary>Where the account, billing and update service lives.</summary>
public static class LicenseKeys
{
    /// <summary>Points the program at another server, such as the stand-in in stubs/.</summary>
    public const string ApiBaseVariable = "NETCONNECTOR_API_BASE";

    public const string TermsUrl = "https://legal.example/netconnector/terms";

    public static string EffectiveApiBase =>
        Environment.GetEnvironmentVariable(ApiBaseVariable) is { Length: > 0 } url ? url : "https://api.example";
}
