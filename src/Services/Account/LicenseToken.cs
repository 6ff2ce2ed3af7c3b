namespace Belvozo.Services.Account;

/// <summary>Signed tokens from the server (JWT form).</summary>
public static class LicenseToken
{
    /// <summary>Base64url (no padding) to bytes, as JWT parts are written.</summary>
    public static byte[] B64(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
