/*
 * Checks three path rules in AppIdentity. VersionlessPath lowercases a path and turns version-like
 * segments into * so that successive versions of one app share a key, and it returns null when no
 * segment changes. CanInheritDecision allows that sharing only beneath one of the given roots.
 * IsWindowsSystem accepts binaries under the given Windows directories but never script hosts,
 * driver folders or paths that climb out.
 */
using System.IO;
using Belvozo.Services;
using Xunit;

namespace Belvozo.Tests;

public class AppIdentityTests
{
    [Fact]
    public void Version_segments_are_replaced_so_two_versions_share_one_key()
    {
        // The whole app-1.0.9013 folder becomes *, and the rest of the path is lowercased.
        Assert.Equal(@"c:\users\u\appdata\local\chat\*\chat.exe",
            AppIdentity.VersionlessPath(@"C:\Users\u\AppData\Local\Chat\app-1.0.9013\Chat.exe"));
        // Both the version folder and the hex-looking folder differ between these paths, yet both
        // must collapse to the same key.
        Assert.Equal(AppIdentity.VersionlessPath(@"C:\Program Files\Tool\2.1.0\0a1b2c3d4e\tool.exe"),
            AppIdentity.VersionlessPath(@"C:\Program Files\Tool\2.3.7\ffeeddcc11\tool.exe"));
        // In a package folder only the version field between the underscores is replaced; the
        // architecture and suffix stay.
        Assert.Equal(@"c:\program files\windowsapps\contoso.app_*_x64__8wekyb3d8bbwe\app.exe",
            AppIdentity.VersionlessPath(@"C:\Program Files\WindowsApps\Contoso.App_1.2.3.0_x64__8wekyb3d8bbwe\app.exe"));
        // A version-like file name is replaced too, extension included.
        Assert.Equal(@"c:\tools\updater\versions\*",
            AppIdentity.VersionlessPath(@"C:\Tools\Updater\versions\4.5.6.exe"));
        // No version-like segment means null, not the lowercased input.
        Assert.Null(AppIdentity.VersionlessPath(@"C:\Program Files\Plain\plain.exe"));
        Assert.Null(AppIdentity.VersionlessPath(""));
    }

    [Fact]
    public void Decisions_are_inherited_only_beneath_a_root()
    {
        string[] roots = [@"C:\Program Files\"];
        Assert.True(AppIdentity.CanInheritDecision(@"C:\Program Files\Tool\2.1.0\tool.exe", roots));
        Assert.True(AppIdentity.CanInheritDecision(@"c:\program files\Tool\2.1.0\tool.exe", roots));
        // This folder shares the root's leading text but is a sibling, so matching by plain string
        // prefix would wrongly accept it.
        Assert.False(AppIdentity.CanInheritDecision(@"C:\Program Files Evil\Tool\2.1.0\tool.exe", roots));
        Assert.False(AppIdentity.CanInheritDecision(@"D:\Downloads\Tool\2.1.0\tool.exe", roots));
        Assert.False(AppIdentity.CanInheritDecision(@"C:\Program Files\Tool\2.1.0\tool.exe", []));
    }

    [Fact]
    public void Windows_binaries_count_as_system_but_script_hosts_never_do()
    {
        // Folders under the temp path are passed in as the Windows, Program Files and ProgramData
        // roots, so the test needs no real Windows layout.
        var win = Path.Combine(Path.GetTempPath(), "Windows");
        var pf = Path.Combine(Path.GetTempPath(), "Program Files");
        var pd = Path.Combine(Path.GetTempPath(), "ProgramData");
        var sys32 = Path.Combine(win, "System32");
        bool IsSystem(string path) => AppIdentity.IsWindowsSystem(path, win, pf, pd);

        // The bare name System counts as a system binary even though it is not a path.
        Assert.True(IsSystem("System"));
        Assert.True(IsSystem(Path.Combine(sys32, "svchost.exe")));
        Assert.True(IsSystem(Path.Combine(win, "explorer.exe")));
        Assert.False(IsSystem(Path.Combine(sys32, "cmd.exe")));
        Assert.False(IsSystem(Path.Combine(sys32, "WindowsPowerShell", "powershell.exe")));
        Assert.False(IsSystem(Path.Combine(win, "PowerShell.exe")));
        Assert.False(IsSystem(Path.Combine(sys32, "drivers", "tool.exe")));
        // The path begins under System32 but resolves into Temp, so it must be refused.
        Assert.False(IsSystem(Path.Combine(sys32, "..", "..", "Temp", "x.exe")));
        Assert.False(IsSystem(Path.Combine(Path.GetTempPath(), "Other", "svchost.exe")));
        Assert.False(IsSystem(""));
    }
}
