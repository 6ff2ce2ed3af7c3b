using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Belvozo.Services;

/// <summary>
/// Keeps app rules and learned decisions attached to the installed application when it
/// updates. Versioned app folders (optionally "app-" prefixed and followed by a hash folder),
/// WindowsApps package versions and versioned executables under "versions" are replaced by a
/// wildcard, so only known version/hash segments are normalized.
/// </summary>
public static class AppIdentity
{
    // A version folder, optionally prefixed with "app-" or "v" and optionally followed by a
    // hexadecimal hash folder.
    private static readonly Regex VersionFolder =
        new(@"(?<=\\)(?:app-)?v?\d+(?:\.\d+){1,3}(?:\\[0-9a-f]{8,64})?(?=\\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex PackageVersion =
        new(@"(?<=\\WindowsApps\\[A-Za-z0-9.\-]{1,50}_)\d+(?:\.\d+){1,3}(?=_[^\\]*\\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the last path segment directly under "versions" is matched, because the pattern is
    /// anchored at the end.
    /// </summary>
    private static readonly Regex VersionFile =
        new(@"(?<=\\versions\\)v?\d+(?:\.\d+){1,3}(?:\.exe)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Returns a version-independent match key, or null when no version is present.</summary>
    public static string? VersionlessPath(string path)
    {
        // Null or empty input gets the same answer as a path without a version.
        if (string.IsNullOrEmpty(path)) return null;
        var result = VersionFolder.Replace(path, "*");
        result = PackageVersion.Replace(result, "*");
        result = VersionFile.Replace(result, "*");
        // The comparison uses the original casing, so a path with no version returns null. Keys
        // that are returned are lowercased, so matching ignores case.
        return result == path ? null : result.ToLowerInvariant();
    }

    /// <summary>
    /// A decision is only inherited beneath one of the given roots (by default Program Files,
    /// Program Files (x86), Windows and the user profile).
    /// </summary>
    public static bool CanInheritDecision(string path, IEnumerable<string>? roots = null)
    {
        // Only null selects the defaults; an empty list means nothing can inherit.
        roots ??= DefaultRoots();
        foreach (var root in roots)
            if (!string.IsNullOrEmpty(root) &&
                path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static IEnumerable<string> DefaultRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // %LOCALAPPDATA%, AppData
    }

    /// <summary>
    /// Executables that Windows ships with. Script hosts and other LOLBAS tools
    /// deliberately do NOT qualify.
    /// </summary>
    public static bool IsWindowsSystem(string path,
        string? windowsDir = null, string? programFiles = null, string? programData = null)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // The literal key "System" qualifies without any path check.
        if (path == "System") return true;

        // W reads windowsDir when it is called, which only happens after the default is filled in
        // below.
        string W(string sub) => Path.Combine(windowsDir!, sub);

        windowsDir ??= Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        programFiles ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        programData ??= Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Paths containing ".." are rejected, so "C:\Windows\System32\..\..\Temp\x.exe" cannot
        // pass the prefix and folder tests.
        if (string.IsNullOrEmpty(windowsDir) || path.Contains("..")) return false;

        var name = Path.GetFileName(path);
        // This name check runs before the folder tests, so cmd.exe in System32 is still excluded.
        if (ScriptHosts.Contains(name)) return false;

        // Binaries directly in the Windows folder, System32, SysWOW64 or their wbem folders.
        var dir = Path.GetDirectoryName(path) ?? "";
        // The parent folder must be equal, not just a prefix. Subfolders of System32 other than
        // wbem don't qualify here.
        foreach (var exactDir in new[] { windowsDir, W("System32"), W("SysWOW64"), W("System32\\wbem"), W("SysWOW64\\wbem") })
            if (dir.Equals(exactDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;

        // Anything beneath these Windows subtrees.
        foreach (var member in new[] { "SystemApps", "ImmersiveControlPanel", "WinSxS" })
        {
            var std = Path.Combine(windowsDir, member);
            if (path.StartsWith(std.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }

        // Windows Defender, in Program Files and its platform folder in ProgramData.
        if (!string.IsNullOrEmpty(programFiles) && path.StartsWith(Path.Combine(programFiles, "Windows Defender").TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(programData) && path.StartsWith(Path.Combine(programData, "Microsoft\\Windows Defender\\Platform").TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    // Script hosts and LOLBAS — deliberately NOT Windows system for lockdown purposes.
    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "powershell_ise.exe", "pwsh.exe", "cmd.exe", "mshta.exe",
        "wscript.exe", "cscript.exe", "rundll32.exe", "regsvr32.exe", "certutil.exe",
        "bitsadmin.exe", "curl.exe", "msiexec.exe", "msbuild.exe", "installutil.exe",
        "regasm.exe", "regsvcs.exe", "cmstp.exe", "wmic.exe", "forfiles.exe",
        "hh.exe", "finger.exe", "tftp.exe", "ftp.exe", "ssh.exe", "scp.exe",
        "sftp.exe", "MpCmdRun.exe"
    };
}
