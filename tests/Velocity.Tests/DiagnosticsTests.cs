/*
 * Checks two diagnostics. CrashLog.Log must append the place and the exception's type and message
 * to today's crash log in the Logs folder beside the workspace database. Off Windows,
 * UsnDiagnostics.Run must return 2 and print that runs walk the folders, while console output is
 * captured and then restored.
 */
using Velocity.Services;

namespace Velocity.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void Crash_log_appends_the_place_and_the_exception_to_the_days_log_in_the_workspace()
    {
        // A fresh GUID in the message lets the assertion find this call's entry even when the
        // day's log already holds earlier crashes.
        var marker = "boom " + Guid.NewGuid().ToString("n");
        CrashLog.Log("test crash", new InvalidOperationException(marker));

        var log = Path.Combine(Path.GetDirectoryName(VelocityPaths.WorkspaceDb)!, "Logs", $"crash-{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(log);
        Assert.Contains("test crash", text);
        Assert.Contains("System.InvalidOperationException: " + marker, text);
    }

    [Fact]
    public void Usn_test_reports_no_usable_journal_off_windows_so_runs_walk_the_folders()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("velocity_usn_").FullName;
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(2, UsnDiagnostics.Run(dir)); }
        finally { Console.SetOut(console); Directory.Delete(dir, true); }
        Assert.Contains("incremental runs walk the folders", output.ToString());
    }
}
