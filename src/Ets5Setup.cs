/*
 * Ets5Setup is the custom bootstrapper UI that the host engine creates through the assembly
 * attribute. Run parses command-line switches, builds the shared Model and RootViewModel, and
 * shows RootView only in Full or Passive display mode. It then pumps the WPF dispatcher until it
 * shuts down, maps the final installation state to an exit code and passes it to Engine.Quit. The
 * static Model, View and Dispatcher properties are set in Run and read by other classes. Reboot
 * enables the shutdown privilege, asks Windows to restart, then closes the window and quits.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// The host creates this class; BootstrapperCore.config names the assembly.
[assembly: BootstrapperApplication(typeof(Cyteza.Ets5.Setup.Ets5Setup))]

namespace Cyteza.Ets5.Setup
{
    /// <summary>
    /// Run reads Applied, Failed and NoLicense to choose the exit code, and RootViewModel disables
    /// its commands while the state is Applying.
    /// </summary>
    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedDifferentVersion,
        Applying,
        Applied,
        Failed,
        RebootRequired,
        NoLicense
    }

    public class Ets5Setup : BootstrapperApplication
    {
        /// <summary>
        /// Win32 token access rights, privilege attribute and shutdown reason flags; Reboot ORs the
        /// three reason flags together.
        /// </summary>
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private const UInt32 SHTDN_REASON_FLAG_PLANNED = 0x80000000;
        private const UInt32 SHTDN_REASON_MAJOR_APPLICATION = 0x00040000;
        private const UInt32 SHTDN_REASON_MINOR_INSTALLATION = 0x00000002;

        /// <summary>
        /// Structure that contains information about a privilege
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TokPriv1Luid
        {
            /// <summary>
            /// With Pack = 1 the fields match TOKEN_PRIVILEGES holding a single LUID and attribute
            /// pair, so Count must be 1.
            /// </summary>
            public Int32 Count;
            public Int64 Luid;
            public Int32 Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LookupPrivilegeValue(string host, string name, ref Int64 pluid);
        /// <summary>
        /// Reboot passes a length of 0 and null pointers, so the previous privilege state is not
        /// returned.
        /// </summary>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling=true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int flg, uint rea);

        /// <summary>
        /// A null machine name targets the local computer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool InitiateSystemShutdownEx(string lpMachineName, 
            string lpMessage, UInt32 dwTimeout, [MarshalAs(UnmanagedType.Bool)] bool bForceAppsClosed, 
            [MarshalAs(UnmanagedType.Bool)] bool bRebootAfterShutdown, UInt32 dwReason);
        #region Public properties

        /// <summary>
        /// Set once in Run; the protected setter keeps outside classes read-only.
        /// </summary>
        public static Model Model { protected set; get; }

        public static RootView View { protected set; get; }

        /// <summary>
        /// Dispatcher of the thread that runs Run, kept so other code can post work to the UI
        /// thread.
        /// </summary>
        public static Dispatcher Dispatcher { protected set; get; }

        #endregion

        #region Public methods

        /// <summary>
        /// Shell-executes the URI with the "open" verb so the default handler opens it. The wait
        /// cursor appears only when a window exists, and the finally block restores it even if
        /// Start throws.
        /// </summary>
        public static void LaunchUrl(string uri)
        {
            Cursor cursorBackup = null;
            if (View != null)
            {
                cursorBackup = View.Cursor;
                View.Cursor = Cursors.Wait;
            }
            try
            {
                using (var process = new Process
                {
                    StartInfo =
                    {
                        FileName = uri,
                        UseShellExecute = true,
                        Verb = "open"
                    }
                })
                {
                    process.Start();
                }
            }
            finally
            {
                if (View != null)
                {
                    View.Cursor = cursorBackup;
                }
            }
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Command-line parsing runs first so the UI culture is already set when the Model and
        /// views load localized text.
        /// </summary>
        protected override void Run()
        {
            try
            {
                HandleCommandLineArgs();
                Model = new Model(this);
                Dispatcher = Dispatcher.CurrentDispatcher;
                var viewModel = new RootViewModel(Model);
                viewModel.Refresh();

                // In other display modes no window is created, so Dispatcher.Run returns only when
                // some other path shuts the dispatcher down.
                if (Model.Display == Display.Full || Model.Display == Display.Passive)
                {
                    View = new RootView(viewModel);
                    View.Loaded += (sender, e) =>
                    {
                        // The splash screen is closed once the window has loaded, so one hands
                        // over to the other without a gap.
                        Engine.CloseSplashScreen();
                    };
                    // Closing the window shuts down the dispatcher, which lets Run continue past
                    // Dispatcher.Run and compute the exit code.
                    View.Closed += (sender, e) => Dispatcher.InvokeShutdown();
                    View.Show();
                }
                Dispatcher.Run();

                // Any state other than Applied, Failed or NoLicense, such as closing before
                // applying, exits with -1. Applied gives 0 unless a restart status overrides it;
                // for example, RestartRequired yields 0xBC2, which is 3010. A failed apply passes
                // its own completion status through.
                var returnCode = -1;
                if (viewModel.InstallationViewModel.State == InstallationState.Applied)
                {
                    returnCode = 0;
                    if (viewModel.InstallationViewModel.ApplyRestartStatus == ApplyRestart.RestartRequired)
                    {
                        returnCode = 0xBC2; // ERROR_SUCCESS_REBOOT_REQUIRED
                    }
                    if (viewModel.InstallationViewModel.ApplyRestartStatus == ApplyRestart.RestartInitiated)
                    {
                        returnCode = 0x669; // ERROR_SUCCESS_REBOOT_INITIATED
                    }
                }
                else if (viewModel.InstallationViewModel.State == InstallationState.Failed)
                {
                    returnCode = viewModel.InstallationViewModel.ApplyCompleteStatus;
                }
                else if (viewModel.InstallationViewModel.State == InstallationState.NoLicense)
                {
                    returnCode = 4064;
                }
                Engine.Quit(returnCode);
            }
            catch (Exception e)
            {
                // Any exception during setup is shown to the user and then turned into an HRESULT
                // exit code.
                MessageBox.Show(e.Message);
                Engine.Quit(Marshal.GetHRForException(e));
            }
        }

        /// <summary>
        /// Only arguments starting with "-" or "/" are treated as switches. The text after the
        /// prefix must equal "lang" exactly; all other switches and plain arguments are ignored.
        /// </summary>
        private void HandleCommandLineArgs()
        {
            var args = Command.GetCommandLineArgs();
            for (var i = 0; i < args.Length; ++i)
            {
                if (args[i].StartsWith("-") || args[i].StartsWith("/"))
                {
                    var switchName = args[i].Substring(1);
                    switch (switchName)
                    {
                        case "lang" :
                            // "lang" given as the last argument with no value is skipped silently.
                            if (i + 1 >= args.Length)
                            {
                                continue;
                            }
                            else
                            {
                                // ++i consumes the value so it is not scanned as a switch. A
                                // number such as "1031" is treated as an LCID, and anything else
                                // as a culture name such as "de-DE". An unknown name makes
                                // GetCultureInfo throw, which Run's catch reports.
                                var arg = args[++i];
                                var culture = int.TryParse(arg, out var lcid) ? System.Globalization.CultureInfo.GetCultureInfo(lcid) : System.Globalization.CultureInfo.GetCultureInfo(arg);
                                // Only the UI culture changes; it drives resource lookups such as
                                // the Resources strings while their Culture is null.
                                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                            }
                            break;
                        default:
                            break;
                    }
                }                
            }
        }

        /// <summary>
        /// Runs in order: enable the shutdown privilege, request the restart, close the window,
        /// then quit the engine with the reboot-initiated code.
        /// </summary>
        public void Reboot()
        {
            var tokenHandle = IntPtr.Zero;
            // Get the current process token
            if (OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES,
                ref tokenHandle))
            {
                TokPriv1Luid tokenPrivilege;
                tokenPrivilege.Count = 1;  // one privilege to set    
                tokenPrivilege.Luid = 0;
                tokenPrivilege.Attr = SE_PRIVILEGE_ENABLED;

                // The privilege LUID is looked up on the local system, and the privilege is
                // enabled only if the lookup succeeds.
                if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tokenPrivilege.Luid))
                {
                    // Update the privilege for this process
                    AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivilege, 0,
                        IntPtr.Zero, IntPtr.Zero);
                }
                // The enabled privilege stays with the process token once its handle is closed.
                CloseHandle(tokenHandle);
            }
            // A zero timeout starts the restart at once, and false means applications are not
            // forced closed. On failure the last Win32 error is thrown, so the window stays open
            // and Quit is not called.
            if(!InitiateSystemShutdownEx(null, null, 0, false, true, SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_INSTALLATION))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            if (View != null)
            {
                View.Close();
            }
            Engine.Quit(0x669); // ERROR_SUCCESS_REBOOT_INITIATED
        }
        #endregion
    }
}
