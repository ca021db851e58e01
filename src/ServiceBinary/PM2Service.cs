/*
 * Drives the pm2 tool through its pm2.ps1 script, with each call opening a new PowerShell runspace
 * whose pipeline first sets PM2_HOME and then runs one or more pm2 commands. runPM2 checks status
 * synchronously, then starts the processes listed in service.config.json inside the home folder
 * asynchronously. It keeps that PowerShell instance in _ps so getPS can hand it back for
 * EndInvoke. stopPM2 deletes all processes and kills the daemon, then stops and disposes both its
 * own instance and the stored one. getStatus returns the output of pm2 ls.
 */
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ServiceBinary;

public sealed class PM2Service
{
    /// <summary>
    /// Holds the instance running the asynchronous start; null until runPM2 is called.
    /// </summary>
    private PowerShell? _ps;

    private Runspace GetRunspace()
    {
        var iss = InitialSessionState.CreateDefault();
        // ExecutionPolicy only applies on Windows; Unrestricted lets pm2.ps1 run regardless of the
        // machine's policy.
        if (OperatingSystem.IsWindows())
            iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Unrestricted;
        return RunspaceFactory.CreateRunspace(iss);
    }

    public IAsyncResult runPM2(string pm2Home, string pm2Bin)
    {
        var runspace = GetRunspace();
        runspace.Open();
        // Joined with a backslash, so a pm2Bin of "C:\npm" gives "C:\npm\pm2.ps1".
        var pm2Script = pm2Bin + "\\pm2.ps1";
        _ps = PowerShell.Create(runspace);
        _ps.AddScript("param($value) set-item -path env:PM2_HOME -value $value")
            .AddParameter("value", pm2Home)
            .AddCommand(pm2Script)
            .AddArgument("status")
            .Invoke();

        // BeginInvoke returns at once; the caller must pass the result to EndInvoke on getPS() to
        // wait for and collect the start output.
        return _ps.AddScript("param($value) set-item -path env:PM2_HOME -value $value")
            .AddParameter("value", pm2Home)
            .AddCommand(pm2Script)
            .AddArgument("start")
            .AddArgument(Path.Combine(pm2Home, "service.config.json"))
            .BeginInvoke();
    }

    public PowerShell getPS()
    {
        return _ps;
    }

    public Collection<PSObject> stopPM2(string pm2Home, string pm2Bin)
    {
        var runspace = GetRunspace();
        runspace.Open();
        var pm2Script = pm2Bin + "\\pm2.ps1";
        var ps = PowerShell.Create(runspace);
        var results = ps.AddScript("param($value) set-item -path env:PM2_HOME -value $value")
            .AddParameter("value", pm2Home)
            .AddCommand(pm2Script)
            .AddArgument("delete")
            .AddArgument("all")
            .AddCommand(pm2Script)
            .AddArgument("kill")
            .Invoke();
        // Stopping _ps ends any pipeline still running from runPM2 before it is disposed.
        _ps?.Stop();
        _ps?.Dispose();
        ps.Stop();
        ps.Dispose();
        return results;
    }
    public Collection<PSObject> getStatus(string pm2Home, string pm2Bin)
    {
        var runspace = GetRunspace();
        runspace.Open();
        var pm2Script = pm2Bin + "\\pm2.ps1";
        var ps = PowerShell.Create(runspace);
        var results = ps.AddScript("param($value) set-item -path env:PM2_HOME -value $value")
            .AddParameter("value", pm2Home)
            .AddCommand(pm2Script)
            .AddArgument("ls")
            .Invoke();
        ps.Stop();
        ps.Dispose();
        return results;
    }

}
