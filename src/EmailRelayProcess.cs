/*
 * Starts, stops and checks a relay executable that sits beside this assembly, and turns on or off
 * a per-user logon entry that runs this assembly with /start. The static constructor fixes the
 * executable paths. It also fixes an auth file and a spool folder under the per-user configuration
 * folder. Start checks the settings and stops any matching relay. It then builds a command line
 * from the settings, writing or deleting the auth file on the way, and launches the relay with no
 * window. Stop asks the matching process to quit by posting WM_QUIT to its windows, and kills it
 * if it is still running after one second.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using DalteTec.Configurator.Properties;

namespace DalteTec.Configurator
{
    static class EmailRelayProcess
    {
        /// <summary>
        /// Run key under HKEY_CURRENT_USER. AutoStart reads and writes one value in it.
        /// </summary>
        static readonly string sAutoRunRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static readonly string sAutoRunRegValue = @"DalteTec";

        /// <summary>
        /// Milliseconds that Stop waits after posting quit messages before it kills the process.
        /// </summary>
        static readonly int sKillTimeout = 1000;

        /// <summary>
        /// GetProcessesByName takes the name without the .exe extension, so this is kept apart from
        /// the executable file name.
        /// </summary>
        static readonly string sEmailRelayProcessName = @"emailrelay";
        static readonly string sEmailRelayExecutable = @"emailrelay.exe";
        static readonly string sProcessorExecutable = @"processor.exe";
        static readonly string sEmailRelayPath;
        static readonly string sProcessorPath;
        static readonly string sAuthFilePath;
        static readonly string sSpoolPath;

        static EmailRelayProcess()
        {
            string dir = Path.GetDirectoryName(typeof(EmailRelayProcess).Assembly.Location);
            sEmailRelayPath = Path.Combine(dir, sEmailRelayExecutable);
            sProcessorPath = Path.Combine(dir, sProcessorExecutable);

            // The directory of the per-user local configuration file is where the auth file and
            // spool folder are placed.
            string localAppDir = Path.GetDirectoryName(
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
            sAuthFilePath = Path.Combine(localAppDir, "auth");
            sSpoolPath = Path.Combine(localAppDir, "spool");
        }

        public static bool IsRunning
        {
            get 
            {
                // The found Process is disposed here. A null result is allowed in using and reads
                // as not running.
                using (Process existingProc = GetRunningProcess())
                    return existingProc != null;
            }
        }

        public static void Start()
        {
            // If the settings are invalid, Start returns with no error and leaves any relay that
            // is already running untouched.
            if (!ValidateSettings())
                return;

            // Stopping first means a new launch never runs beside a relay from this path that
            // still has the old settings.
            Stop();

            ProcessStartInfo procInfo = new ProcessStartInfo(sEmailRelayPath, ConstructArgs());
            // CreateNoWindow only takes effect when UseShellExecute is false.
            procInfo.UseShellExecute = false;
            procInfo.CreateNoWindow = true;
            Process.Start(procInfo);
        }

        public static void Stop()
        {
            using (Process existingProcess = GetRunningProcess())
            {
                if (existingProcess != null)
                {
                    // Every window handle the enumerator yields for this process id gets WM_QUIT.
                    // If it yields none, nothing is posted and the wait below ends in a kill.
                    ProcessWindowsEnumerator procEnum = new ProcessWindowsEnumerator(existingProcess.Id);
                    foreach (IntPtr hWnd in procEnum.GetProcessWindows())
                    {
                        NativeMethods.PostMessage(new HandleRef(null, hWnd), NativeMethods.WM_QUIT, 
                            IntPtr.Zero, IntPtr.Zero);
                    }

                    if (!existingProcess.WaitForExit(sKillTimeout))
                    {
                        // Should never need it
                        Trace.TraceError("Had to kill unresponsive EmailRelay server");
                        existingProcess.Kill();
                    }
                }
            }
        }

        public static bool AutoStart
        {
            get 
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sAutoRunRegKey))
                {    
                    // A missing key and a missing value both read as false.
                    return regKey != null && regKey.GetValue(sAutoRunRegValue) != null;
                }
            }
            set
            {
                // CreateSubKey opens the key for writing and creates it first if it is absent.
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(sAutoRunRegKey))
                {
                    if (value == true)
                    {
                        string exePath = typeof(EmailRelayProcess).Assembly.Location;
                        // The path is quoted so a path with spaces stays one token, e.g.
                        // C:\Program Files\App\app.exe becomes "C:\Program Files\App\app.exe"
                        // /start.
                        regKey.SetValue(sAutoRunRegValue, @"""" + exePath + @""" /start");
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value is already
                        // absent.
                        regKey.DeleteValue(sAutoRunRegValue, false);
                    }                    
                }
            }
        }

        static Process GetRunningProcess()
        {
            // Find whether an instance of this is already running
            Process[] runningProcs = Process.GetProcessesByName(sEmailRelayProcessName);
            foreach (Process proc in runningProcs)
            {
                // Matches on the full executable path, not only the process name, so an emailrelay
                // started from another folder is never found, stopped or reported as running here.
                // Reading the main module of another user's or another bitness's process is denied;
                // such a process is passed over instead of failing the status, start or stop.
                try
                {
                    if (String.Equals(proc.MainModule.FileName, sEmailRelayPath, StringComparison.InvariantCultureIgnoreCase))
                        return proc;
                }
                catch (Win32Exception)
                {
                }
            }
            // Null when no process matches, including when every candidate was unreadable.
            return null;
        }

        static bool ValidateSettings()
        {
            if (String.IsNullOrEmpty(Settings.Default.ServerName))
                return false;

            // The server name goes into the command line unquoted, so a name such as "mail host"
            // would split into two arguments.
            if (Settings.Default.ServerName.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
                return false;

            // Both ports must lie in 1..65535. A port of 0 or 70000 fails the check.
            if (Settings.Default.ServerPort < 1 || Settings.Default.ServerPort > 65535)
                return false;

            // A user name and password are required only when authentication is on.
            if (Settings.Default.UseAuth)
            {
                if (String.IsNullOrEmpty(Settings.Default.Username))
                    return false;

                if (String.IsNullOrEmpty(Settings.Default.Password))
                    return false;
            }

            if (Settings.Default.ListenPort < 1 || Settings.Default.ListenPort > 65535)
                return false;

            return true;
        }

        static string ConstructArgs()
        {
            // The spool folder must exist before the relay starts, and making it also makes its
            // parent, where the auth file is written; CreateDirectory does nothing if it exists.
            Directory.CreateDirectory(sSpoolPath);

            // Each option appended below ends with a space, so the next one can follow it
            // directly.
            StringBuilder args = new StringBuilder();

            args.Append(@"--as-proxy ");
            args.Append(Settings.Default.ServerName);
            args.Append(@":");
            // With server name host and port 25, this gives --as-proxy host:25 followed by a
            // space.
            args.Append(Settings.Default.ServerPort);
            args.Append(@" ");

            if (Settings.Default.UseAuth)
            {
                // CreateText overwrites any earlier file. It writes one line: LOGIN client, then
                // the user name and password separated by a space.
                using (StreamWriter authFileWriter = File.CreateText(sAuthFilePath))
                {
                    authFileWriter.Write("LOGIN client ");
                    authFileWriter.Write(Settings.Default.Username);
                    authFileWriter.Write(" ");
                    authFileWriter.WriteLine(Settings.Default.Password);
                }

                // The path is quoted because the per-user folder may contain spaces.
                args.Append(@"--client-auth """);
                args.Append(sAuthFilePath);
                args.Append(@""" ");
            }
            else
            {
                // With authentication off, an auth file left from an earlier start is removed. If
                // it can't be deleted, this is only logged and the relay is still started.
                FileInfo authFile = new FileInfo(sAuthFilePath);
                if (authFile.Exists)
                {
                    try
                    {
                        authFile.Delete();
                    }
                    catch (Exception)
                    {
                        Trace.TraceError("Could not delete file: " + authFile.FullName);
                    }
                }
            }

            args.Append(@"--port ");
            args.Append(Settings.Default.ListenPort);
            args.Append(@" ");

            args.Append(@"--spool-dir """);
            args.Append(sSpoolPath);
            args.Append(@""" ");

            args.Append(@"--filter """);
            // Spaces are backslash-escaped as well as quoted, e.g. C:\Program
            // Files\App\processor.exe is passed as "C:\Program\ Files\App\processor.exe".
            args.Append(sProcessorPath.Replace(@" ", @"\ "));
            args.Append(@""" ");

            args.Append(@"--hidden --no-daemon ");

            // The returned string keeps its trailing space.
            return args.ToString();
        }
    }
}
