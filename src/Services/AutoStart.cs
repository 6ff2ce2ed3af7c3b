using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Belvozo.Services.Broker;

namespace Belvozo.Services;

/// <summary>
/// "Start at sign-in". The preference is a flag file in the user's data directory, which
/// the broker service reads; older scheduled tasks and the Run key value are cleaned up.
/// </summary>
public static class AutoStart
{
    private const string FlagName = "autostart";
    private const string LegacyLogonTask = "NetConnector";
    private const string LegacyOpenTaskPrefix = "NetConnector Open";
    private const string LegacyRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Schtasks => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    /// <summary>Whether the flag is set in the caller's own data directory.</summary>
    public static bool IsEnabled()
    {
        var dir = DataDir.CurrentOrNull;
        return dir != null && File.Exists(Path.Combine(dir, FlagName));
    }

    /// <summary>Whether the flag is set for the given user.</summary>
    public static bool IsEnabledFor(string sid)
    {
        try
        {
            // A malformed SID throws while being parsed, and any failure reads as disabled.
            return File.Exists(Path.Combine(DataDir.ForUser(new SecurityIdentifier(sid).Value), FlagName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Refuses outright when the broker (which is what honors the flag) isn't
    /// installed — a preference that can never be honored must not be recorded.</summary>
    public static bool Enable()
    {
        // The flag is only written when the broker is installed and the user's data directory is
        // known.
        if (!BrokerService.IsInstalled() || DataDir.CurrentOrNull is not { } dir) return false;
        try
        {
            File.WriteAllText(Path.Combine(dir, FlagName),
                "Start NetConnector at sign-in (read by the NetConnector service).");
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("autostart flag: " + ex.Message);
            return false; // the caller tells the user, instead of a toggle that reads true
        }
    }

    /// <summary>Deletes the flag file and the legacy Run key value.</summary>
    public static void Disable()
    {
        try
        {
            if (DataDir.CurrentOrNull is { } dir)
                File.Delete(Path.Combine(dir, FlagName));
        }
        catch
        {
            // gone already, or the profile is gone
        }
        RemoveLegacyRunValue();
    }

    /// <summary>Older versions wrote a logon task (and a "NetConnector Open &lt;sid&gt;"
    /// task); both are removed, and the flag is set when the logon task ran as this user.</summary>
    public static void MigrateLegacyTasks(string userSid)
    {
        try
        {
            var dir = DataDir.EnsureUser(userSid);
            if (TaskExists(LegacyLogonTask))
            {
                // The task is deleted only when it ran as this user; another user's task is left
                // for that user's migration.
                if (LegacyLogonTaskIsFor(userSid))
                {
                    var flag = Path.Combine(dir, FlagName);
                    // An existing flag is kept.
                    if (!File.Exists(flag))
                        File.WriteAllText(flag,
                            "Start NetConnector at sign-in (moved from the 1.0.x logon task).");
                    DeleteTask(LegacyLogonTask);
                }
            }
            var open = LegacyOpenTaskPrefix + " " + userSid;
            if (TaskExists(open)) DeleteTask(open);
        }
        catch (Exception ex)
        {
            CrashLog.Write("moving old scheduled tasks: " + ex.Message);
        }
    }

    /// <summary>Removes the logon task and every <c>NetConnector Open &lt;sid&gt;</c> task,
    /// whoever owns it.</summary>
    public static void RemoveAllLegacyTasks()
    {
        if (TaskExists(LegacyLogonTask)) DeleteTask(LegacyLogonTask);
        var (exitCode, output) = FirewallService.RunWithExitCode(Schtasks, "/query /fo csv /nh", 60000);
        // A failed query means the output can't be trusted, so no names are taken from it.
        if (exitCode != 0) return; // nothing verified → never guess a task name
        // A set, so a name that appears on several lines is deleted once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // With /nh there is no header line. Each task line starts with the quoted task name,
            // which may begin with a backslash for its folder.
            if (!line.StartsWith('"')) continue;
            var end = line.IndexOf('"', 1);
            // An empty name ("") is skipped.
            if (end <= 1) continue;
            var name = line.Substring(1, end - 1).TrimStart('\\');
            if (name.StartsWith(LegacyOpenTaskPrefix + " ", StringComparison.OrdinalIgnoreCase))
                names.Add(name);
        }
        foreach (var name in names) DeleteTask(name);
    }

    /// <summary>Reads the task's XML, because the columns of "/query /v" are localized.</summary>
    private static bool LegacyLogonTaskIsFor(string userSid)
    {
        var (exitCode, output) =
            FirewallService.RunWithExitCode(Schtasks, @"/query /tn ""NetConnector"" /xml", 15000);
        if (exitCode != 0) return false;
        var match = System.Text.RegularExpressions.Regex.Match(
            output, @"<UserId>([^<]+)</UserId>");
        if (!match.Success) return false;
        var user = match.Groups[1].Value.Trim();
        if (user.Equals(userSid, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var name = new SecurityIdentifier(userSid).Translate(typeof(NTAccount)).Value;
            return user.Equals(name, StringComparison.OrdinalIgnoreCase)
                || (!user.Contains('\\') && name.EndsWith(@"\" + user, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A name containing a quote would break the quoted /tn argument, so it is refused.
    /// </summary>
    private static bool TaskExists(string name) =>
        !name.Contains('"') &&
        FirewallService.RunWithExitCode(Schtasks, $@"/query /tn ""{name}""", 15000).exitCode == 0;

    private static void DeleteTask(string name)
    {
        if (name.Contains('"')) return;
        FirewallService.Run(Schtasks, $@"/delete /f /tn ""{name}""", 15000);
    }

    public static string? CurrentUserSid()
    {
        try
        {
            // Null when the identity has no user SID or the call throws.
            return WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            return null;
        }
    }

    // Older versions started from the Run key.
    private static void RemoveLegacyRunValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyRunKey, writable: true);
            // A missing value is not an error.
            key?.DeleteValue(LegacyLogonTask, throwOnMissingValue: false);
        }
        catch
        {
            // best effort
        }
    }
}
