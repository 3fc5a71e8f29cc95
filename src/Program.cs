/*
 * Serves as the command-line entry point. It writes each Name=value argument into the user's
 * settings and saves them once if any were given. It then applies at most one command to the relay
 * process and always prints the relay's running state and its start-at-logon state.
 */
using System;
using System.Globalization;

using DalteTec.Configurator.Properties;

namespace DalteTec.Configurator
{
    static class Program
    {
        /// <summary>
        /// Configurator.exe [Name=value ...] [/start | /stop | /autostart | /noautostart]
        /// </summary>
        public static void Main(string[] args)
        {
            bool settingsGiven = false;
            string command = null;
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (equals < 0)
                {
                    // Any argument without '=' counts as the command, so if several are given the
                    // last one wins. An unrecognised command matches no switch case, so the call
                    // only prints the state.
                    command = arg;
                    continue;
                }

                // The setting's current value gives its type; an unknown name throws here.
                string name = arg.Substring(0, equals);
                // The invariant culture makes, for example, "UseAuth=true" a bool and
                // "ListenPort=10025" an int in any locale. Only the first '=' splits the argument,
                // so a value may itself contain '='.
                Settings.Default[name] = Convert.ChangeType(arg.Substring(equals + 1),
                    Settings.Default[name].GetType(), CultureInfo.InvariantCulture);
                settingsGiven = true;
            }

            if (settingsGiven)
                Settings.Default.Save();

            switch (command)
            {
                case "/start": EmailRelayProcess.Start(); break;
                case "/stop": EmailRelayProcess.Stop(); break;
                case "/autostart": EmailRelayProcess.AutoStart = true; break;
                case "/noautostart": EmailRelayProcess.AutoStart = false; break;
            }

            // Both lines are printed even when no command was given, and the tests check this
            // output.
            Console.WriteLine("Relay running: " + EmailRelayProcess.IsRunning);
            Console.WriteLine("Start at logon: " + EmailRelayProcess.AutoStart);
        }
    }
}
