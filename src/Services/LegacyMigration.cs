using System.IO;
using Belvozo.Services.Account;

namespace Belvozo.Services;

/// <summary>What 1.0.x left in the user's local application data folder.</summary>
public static class LegacyMigration
{
    internal static string LocalFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetConnector");

    /// <summary>Copies the 1.0.x account file into the data folder when it has none.</summary>
    public static void MigrateData()
    {
        var from = Path.Combine(LocalFolder, AccountService.FileName);
        var to = Path.Combine(DataDir.Current, AccountService.FileName);
        try { if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to); }
        catch (Exception ex) { CrashLog.Write("copying the 1.0.x account: " + ex.Message); }
    }

    /// <summary>Deletes the 1.0.x folder; while a data folder is set, only once it holds the store.</summary>
    public static void RemoveLeftovers()
    {
        if (DataDir.CurrentOrNull is { } dir && !File.Exists(Path.Combine(dir, "belvozo.db"))) return;
        try { if (Directory.Exists(LocalFolder)) Directory.Delete(LocalFolder, true); }
        catch (Exception ex) { CrashLog.Write("removing the 1.0.x folder: " + ex.Message); }
    }
}
