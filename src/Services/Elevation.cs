using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace Belvozo.Services;

/// <summary>NetConnector changes Windows Firewall and reads the Security log, so it runs elevated.</summary>
public static class Elevation
{
    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>A real user account: a local or domain account SID, or an Azure AD user's.</summary>
    public static bool IsUserSid(string s)
    {
        try
        {
            var sid = new SecurityIdentifier(s);
            return sid.IsAccountSid() || sid.Value.StartsWith("S-1-12-1-", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Starts this exe again elevated with the same arguments.</summary>
    public static void HandOver(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath ?? "NetConnector.exe",
                string.Join(' ', args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)))
            { UseShellExecute = true, Verb = "runas" };
            Process.Start(psi)?.Dispose();
        }
        catch (Win32Exception ex) { CrashLog.Write("elevation was not granted: " + ex.Message); }
    }
}
