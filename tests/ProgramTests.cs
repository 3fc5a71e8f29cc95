/*
 * Calls Program.Main in-process, captures its console output and checks the effects outside it:
 * the saved user settings, the relay process found by its executable path, the relay's arguments
 * read from /proc, and the current-user Run registry value. Dispose stops the relay and turns
 * autostart off after each test, so every test begins with no relay and no Run value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

using DalteTec.Configurator;
using DalteTec.Configurator.Properties;

// One at a time: the tests share the settings, the registry and the relay.
public class ProgramTests : IDisposable
{
    static readonly string sExePath = typeof(Program).Assembly.Location;
    /// <summary>
    /// This is a full valid setting set. Start places it first, so any setting passed to Start is
    /// assigned later and overrides the matching entry.
    /// </summary>
    static readonly string[] sGood = { "ServerName=localhost", "ServerPort=2525", "UseAuth=true",
        "Username=bob", "Password=pw", "ListenPort=10025" };

    static string Run(params string[] args)
    {
        StringWriter output = new StringWriter();
        // This swaps the process-wide console writer so that the returned text holds only what
        // this Main call printed. The writer is not restored afterwards.
        Console.SetOut(output);
        Program.Main(args);
        return output.ToString();
    }

    static string Start(params string[] settings)
    {
        return Run(sGood.Concat(settings).Concat(new[] { "/start" }).ToArray());
    }

    static Process Relay()
    {
        string path = Path.Combine(Path.GetDirectoryName(sExePath), "emailrelay.exe");
        // Matching on the full module path counts only the relay next to the tested assembly.
        // SingleOrDefault gives null when none is running and throws if two are running.
        return Process.GetProcessesByName("emailrelay").SingleOrDefault(p => p.MainModule.FileName == path);
    }

    static string[] RelayArgs(Process relay)
    {
        // The /proc cmdline file separates arguments with NUL and ends with one. Trimming that
        // last NUL avoids an empty final item, and Skip(1) drops the program path.
        return File.ReadAllText("/proc/" + relay.Id + "/cmdline").TrimEnd('\0').Split('\0').Skip(1).ToArray();
    }

    static object RunValue()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            return key == null ? null : key.GetValue("DalteTec");
    }

    public void Dispose()
    {
        Run("/stop");
        Run("/noautostart");
    }

    [Fact]
    public void SettingsAreSavedForTheUser()
    {
        string name = "host" + Guid.NewGuid().ToString("N");
        Run("ServerName=" + name, "ListenPort=2600");
        Settings.Default.Reload();
        Assert.Equal(name, Settings.Default.ServerName);
        Assert.Equal(2600, Settings.Default.ListenPort);
    }

    [Fact]
    public void StartRunsTheRelayWithTheSettings()
    {
        // A start as for a new user, whose folder for the auth file and the spool is not there yet.
        Start();
        // Index 3 is the auth file path, which follows --as-proxy, host:port and --client-auth.
        // Deleting its folder sets up the missing-folder case for the next start.
        Directory.Delete(Path.GetDirectoryName(RelayArgs(Relay())[3]), true);
        Assert.Contains("Relay running: True", Start());
        string[] args = RelayArgs(Relay());
        string dir = Path.GetDirectoryName(sExePath);
        // The auth file and spool paths vary, so they are copied from the actual arguments. Every
        // other argument and the order are fixed.
        Assert.Equal(new[] { "--as-proxy", "localhost:2525", "--client-auth", args[3], "--port", "10025",
            "--spool-dir", args[7], "--filter", Path.Combine(dir, "processor.exe"), "--hidden", "--no-daemon" }, args);
        Assert.Equal("LOGIN client bob pw" + Environment.NewLine, File.ReadAllText(args[3]));
        Assert.True(Directory.Exists(args[7]));
    }

    [Fact]
    public void StopEndsTheRelay()
    {
        Start();
        Assert.Contains("Relay running: False", Run("/stop"));
        Assert.Null(Relay());
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunValue()
    {
        Assert.Contains("Start at logon: True", Run("/autostart"));
        Assert.Equal("\"" + sExePath + "\" /start", RunValue());
        Assert.Contains("Start at logon: False", Run("/noautostart"));
        Assert.Null(RunValue());
        // A second removal when no Run value exists must still run without an exception.
        Run("/noautostart");
    }

    [Theory]
    [InlineData("ServerName=")]
    [InlineData("ServerName=local host")]
    [InlineData("ServerName=local\thost")]
    [InlineData("ServerName=local\"host")]
    [InlineData("ServerPort=0")]
    [InlineData("ServerPort=65536")]
    [InlineData("Username=")]
    [InlineData("Password=")]
    [InlineData("ListenPort=65536")]
    public void StartRefusesBadSettings(string setting)
    {
        // Each case makes exactly one setting invalid. The start must leave no relay running.
        Assert.Contains("Relay running: False", Start(setting));
        Assert.Null(Relay());
    }

    [Fact]
    public void SecondStartReplacesTheRelayAndDropsAnOldAuthFile()
    {
        Start();
        Process first = Relay();
        string authFile = RelayArgs(first)[3];
        Start("UseAuth=false");
        Process second = Relay();
        Assert.NotEqual(first.Id, second.Id);
        // UseAuth=false drops --client-auth from the replacement relay, and the first relay's auth
        // file must be gone.
        Assert.DoesNotContain("--client-auth", RelayArgs(second));
        Assert.False(File.Exists(authFile));
    }
}
