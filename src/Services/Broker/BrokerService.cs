/*
 * OnSessionChange passes each logon's session id to StartIn, which does all the work with native
 * calls: the session's user token, the user's SID for the autostart check, the linked token when
 * TokenInfo finds one, an environment block and CreateProcessAsUser. Every handle and buffer taken
 * on the way is released in finally blocks, and any failure ends as one log line for that session.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace Belvozo.Services.Broker;

/// <summary>
/// The Windows service (<c>--service</c>) that starts NetConnector at sign-in: when a user signs
/// in and their autostart flag is set, it starts this exe with <c>--minimized</c> in that user's
/// session with the user's elevated (linked) token, so no elevation prompt appears.
/// </summary>
public sealed class BrokerService : ServiceBase
{
    public const string Name = "NetConnectorService";

    public BrokerService()
    {
        ServiceName = Name;
        // Without this the service control manager sends no session events and OnSessionChange
        // never runs; it must be set before Run.
        CanHandleSessionChangeEvent = true;
    }

    public static int RunAsService()
    {
        // Blocks until the service stops; 0 is then the process exit code.
        Run(new BrokerService());
        return 0;
    }

    public static bool IsInstalled()
    {
        try
        {
            using var sc = new ServiceController(Name);
            _ = sc.Status;   // throws when no such service exists
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        if (change.Reason != SessionChangeReason.SessionLogon) return;
        // A failure is logged and goes no further, so one user's failed start does not disturb the
        // service.
        try { StartIn(change.SessionId); }
        catch (Exception ex) { CrashLog.Write($"broker: session {change.SessionId}: {ex.Message}"); }
    }

    private static void StartIn(int sessionId)
    {
        if (!WTSQueryUserToken((uint)sessionId, out var user)) throw new Win32Exception();
        nint linked = 0, env = 0;
        try
        {
            // The flag is looked up per user by SID; a user without it gets nothing, and the
            // finally still closes the token.
            if (!AutoStart.IsEnabledFor(UserSid(user))) return;
            // A filtered admin token has an elevated twin; a standard user's token is used as it is.
            var token = TokenInfo(user, TokenLinkedToken) is { } buf ? linked = ReadAndFree(buf) : user;
            // Built from the token actually used, so the new process gets that user's variables;
            // the block is Unicode, hence CreateUnicodeEnvironment below.
            if (!CreateEnvironmentBlock(out env, token, false)) throw new Win32Exception();
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("own path unknown");
            // winsta0\default is the interactive desktop, where the user sees the window.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // Quoting the exe path keeps a path with spaces as one argument; the exe's own folder
            // is the working directory.
            if (!CreateProcessAsUser(token, exe, $"\"{exe}\" --minimized", 0, 0, false, CreateUnicodeEnvironment,
                    env, Path.GetDirectoryName(exe), ref si, out var pi))
                throw new Win32Exception();
            // The service doesn't wait: both handles are closed at once and the new process runs
            // on.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }
        finally
        {
            if (env != 0) DestroyEnvironmentBlock(env);
            if (linked != 0) CloseHandle(linked);
            CloseHandle(user);
        }

        static nint ReadAndFree(nint buf)
        {
            try { return Marshal.ReadIntPtr(buf); } finally { Marshal.FreeHGlobal(buf); }
        }
    }

    private static string UserSid(nint token)
    {
        var buf = TokenInfo(token, TokenUser) ?? throw new Win32Exception();
        // TOKEN_USER starts with a pointer to the SID.
        try { return new SecurityIdentifier(Marshal.ReadIntPtr(buf)).Value; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>The token information block, or null when Windows has none of that class.</summary>
    private static nint? TokenInfo(nint token, int infoClass)
    {
        // The first call, with no buffer, only reports the size needed; 0 means Windows offers
        // nothing of that class for this token.
        GetTokenInformation(token, infoClass, 0, 0, out int size);
        if (size == 0) return null;
        var buf = Marshal.AllocHGlobal(size);
        // On success the caller owns the buffer and frees it with FreeHGlobal.
        if (GetTokenInformation(token, infoClass, buf, size, out _)) return buf;
        Marshal.FreeHGlobal(buf);
        return null;
    }

    private const int TokenUser = 1;
    private const int TokenLinkedToken = 19;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returned);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string app, string cmdLine, nint procAttrs,
        nint threadAttrs, bool inherit, uint flags, nint env, string? dir, ref STARTUPINFO si,
        out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
