using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Belvozo.Services;

/// <summary>
/// One data folder per user SID under a machine-wide NetConnector folder in ProgramData. The
/// machine-wide folder is writable by SYSTEM and Administrators only, so other programs can't
/// change the rules or history.
/// </summary>
public static class DataDir
{
    private static string? _current;

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NetConnector");

    /// <summary>The running user's folder; set by <see cref="InitCurrentUser"/>.</summary>
    public static string Current => _current ?? throw new InvalidOperationException("The data folder is not set up yet.");
    public static string? CurrentOrNull => _current;

    /// <summary>Only computes the path.</summary>
    public static string ForUser(string sid) => Path.Combine(Root, sid);

    public static string EnsureUser(string sid)
    {
        var security = new DirectorySecurity();
        // Not inherited from ProgramData, whose access list lets every user create files.
        security.SetAccessRuleProtection(true, false);
        foreach (var type in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(type, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        var root = new DirectoryInfo(Root);
        if (root.Exists) root.SetAccessControl(security);
        else root.Create(security);
        return Directory.CreateDirectory(ForUser(sid)).FullName;
    }

    /// <summary>Creates the running user's folder and remembers it; throws when it can't be made.</summary>
    public static string InitCurrentUser()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value
                  ?? throw new InvalidOperationException("The current user has no SID.");
        return _current = EnsureUser(sid);
    }

    /// <summary>1.0.x kept its store in the user's local application data folder: copy it over
    /// (with its -wal and -shm files) when this folder has no store yet.</summary>
    public static void MigrateFromLocal(string dir)
    {
        var old = Path.Combine(LegacyMigration.LocalFolder, "belvozo.db");
        if (File.Exists(Path.Combine(dir, "belvozo.db")) || !File.Exists(old)) return;
        try
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(old + suffix))
                    File.Copy(old + suffix, Path.Combine(dir, "belvozo.db" + suffix));
        }
        catch (Exception ex) { CrashLog.Write("copying the 1.0.x store: " + ex.Message); }
    }
}
