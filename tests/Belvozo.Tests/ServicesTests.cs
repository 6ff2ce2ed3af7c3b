/*
 * Checks FirewallService's gate on program paths before they go into a rule, its process runner's
 * exit code, output capture and timeout, ProcessInfo's app keys, and DeviceScanner's reverse name
 * lookup. The runner tests call /bin/sh, so they expect a Unix-like shell.
 */
using System.Diagnostics;
using Belvozo.Services;
using Xunit;

namespace Belvozo.Tests;

public class ServicesTests
{
    [Fact]
    public void Only_System_and_plain_full_drive_paths_may_go_into_a_rule()
    {
        Assert.True(FirewallService.IsSafeProgramPath("System"));
        Assert.True(FirewallService.IsSafeProgramPath(@"C:\Program Files\App\app.exe"));
        Assert.False(FirewallService.IsSafeProgramPath(null));
        Assert.False(FirewallService.IsSafeProgramPath(""));
        Assert.False(FirewallService.IsSafeProgramPath("app.exe"));
        // A UNC share path is refused; besides System, only full drive-letter paths pass.
        Assert.False(FirewallService.IsSafeProgramPath(@"\\server\share\app.exe"));
        // A double quote could close the program argument and append further arguments, so any
        // quote is refused.
        Assert.False(FirewallService.IsSafeProgramPath(@"C:\Apps\a"" dir=in action=allow program=""C:\x.exe"));
        // A line break could begin a second command, so it is refused as well.
        Assert.False(FirewallService.IsSafeProgramPath("C:\\Apps\\a\r\nadvfirewall reset"));
    }

    [Fact]
    public void RunWithExitCode_returns_the_exit_code_and_all_output()
    {
        // Exit code 3 comes back unchanged, and the returned output holds both the stdout and the
        // stderr text.
        var (code, output) = FirewallService.RunWithExitCode("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", 10000);
        Assert.Equal(3, code);
        Assert.Contains("out", output);
        Assert.Contains("err", output);
        Assert.Equal("hi", FirewallService.Run("/bin/sh", "-c \"echo hi\"", 10000).Trim());
        // A program that cannot start yields -1 instead of an exception.
        Assert.Equal(-1, FirewallService.RunWithExitCode("/no/such/program", "", 1000).exitCode);
    }

    [Fact]
    public void RunWithExitCode_ends_a_process_at_the_timeout()
    {
        var watch = Stopwatch.StartNew();
        // With a 300 ms timeout the process is ended and the call returns -1 long before the
        // 30-second sleep would finish.
        var (code, _) = FirewallService.RunWithExitCode("/bin/sh", "-c \"sleep 30\"", 300);
        Assert.Equal(-1, code);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void App_keys_fold_case_and_fall_back_to_transient_pid_keys()
    {
        // Without a path the key falls back to pid:<id>, which IsTransientKey reports as
        // transient.
        Assert.Equal("pid:42", ProcessInfo.KeyFor(null, 42));
        Assert.Equal("pid:42", ProcessInfo.KeyFor("", 42));
        // Keys built from paths ignore case, so different pids of one executable share a key.
        Assert.Equal(ProcessInfo.KeyFor(@"C:\Program Files\App\App.exe", 1),
                     ProcessInfo.KeyFor(@"c:\program files\app\APP.EXE", 2));
        Assert.True(ProcessInfo.IsTransientKey("pid:42"));
        Assert.False(ProcessInfo.IsTransientKey(ProcessInfo.KeyFor(@"C:\App\app.exe", 42)));
        Assert.False(ProcessInfo.IsTransientKey(ProcessInfo.KeyFor("System", 4)));
    }

    [Fact]
    public async Task ResolveAsync_names_a_loopback_address_and_refuses_garbage()
    {
        Assert.False(string.IsNullOrEmpty(await DeviceScanner.ResolveAsync("127.0.0.1")));
        // Text that is not an address yields null instead of throwing.
        Assert.Null(await DeviceScanner.ResolveAsync("not an address"));
    }
}
