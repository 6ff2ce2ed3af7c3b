using System;
using System.Runtime.InteropServices;
using System.Windows;
using Belvozo.Services.Broker;

namespace Belvozo
{
    public static class Program
    {
        // kernel32 DLL search hardening — see Harden() below.
        const uint LoadLibrarySearchDefaultDirs = 0x00001000;

        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern bool SetDefaultDllDirectories(uint directoryFlags);

        [STAThread]
        public static int Main(string[] args)
        {
            // Runs first, so the DLL search rule is in place before any other native load, the
            // service path included.
            Harden();

            // The switch must be the first argument, and the service path never creates the WPF
            // App.
            if (args.Length > 0 && args[0] == "--service")
                return BrokerService.RunAsService();

            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }

        /// <summary>Close the standard DLL search-order hijack window: native DLLs
        /// load only from the default safe directories. CurrentDirectory can
        /// repoint relative paths at write time, so pin it to the install
        /// directory as well.</summary>
        static void Harden()
        {
            // Each step is tried separately, so a failure in one still lets the other run and
            // startup continue.
            try { SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs); } catch { }
            try { Environment.CurrentDirectory = AppContext.BaseDirectory; } catch { }
        }
    }
}
