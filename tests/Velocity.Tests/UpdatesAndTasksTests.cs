/*
 * Exercises the update check and the remote-task runner against machine-wide paths, so each
 * instance moves the existing tasks folder aside and snapshots the update log when it is built,
 * then puts both back in Dispose. The update test writes a release manifest into a temporary
 * releases folder that the licence-server stub serves. It then walks the check through up-to-date,
 * an off-list address, a bad signature, an unknown key and an unreadable manifest. Another test
 * drives UpdateState's pending, started and kept records through the what's-new and roll-back
 * notices. The runner test feeds envelopes built by Env, one signed by Forged, and then reads the
 * history file the runner writes.
 */
using System.Text.Json;
using Velocity.Licensing;
using Velocity.Services;
using Velocity.Services.RemoteTasks;
using Velocity.Stubs.LicenseServer;
using Velocity.TaskProtocol;

namespace Velocity.Tests;

/// <summary>
/// Update checks against the licence-server stand-in's manifest route, and the remote-task
/// runner's checks. In the workspace collection: they use the machine-wide data root and the
/// stand-in's port, which LicensingTests uses too.
/// </summary>
[Collection("workspace")]
public sealed class UpdatesAndTasksTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance: the server is built over it, Publish writes
    /// VEL.json into it, and Dispose deletes it.
    /// </summary>
    private readonly string _releases = Directory.CreateTempSubdirectory("velocity-releases-").FullName;
    /// <summary>
    /// The real tasks root is moved here while a test runs, so the history the runner writes during
    /// the tests starts empty and never mixes with existing data.
    /// </summary>
    private readonly string _tasksKeep = RemoteTaskSettings.TasksRoot + ".testkeep";
    /// <summary>
    /// Read during field initialisation, before any test writes to the log; null means there was no
    /// log, and Dispose then deletes the file instead of restoring text.
    /// </summary>
    private readonly string? _updateLog = File.Exists(UpdateService.LogFile) ? File.ReadAllText(UpdateService.LogFile) : null;

    public UpdatesAndTasksTests()
    {
        // A keep folder left behind by an aborted run is removed first, because Directory.Move
        // below throws when its target already exists.
        if (Directory.Exists(_tasksKeep)) Directory.Delete(_tasksKeep, true);
        if (Directory.Exists(RemoteTaskSettings.TasksRoot)) Directory.Move(RemoteTaskSettings.TasksRoot, _tasksKeep);
    }

    public void Dispose()
    {
        Directory.Delete(_releases, true);
        // Order matters: the folder the tests created must be gone before the kept one can move
        // back to the same path.
        if (Directory.Exists(RemoteTaskSettings.TasksRoot)) Directory.Delete(RemoteTaskSettings.TasksRoot, true);
        if (Directory.Exists(_tasksKeep)) Directory.Move(_tasksKeep, RemoteTaskSettings.TasksRoot);
        if (_updateLog is null) File.Delete(UpdateService.LogFile);
        else File.WriteAllText(UpdateService.LogFile, _updateLog);
    }

    /// <summary>
    /// Replaces the served manifest; only version, url and keyId vary between calls. The hash and
    /// the all-zero signature are fixed, so no manifest written here passes the signature check.
    /// </summary>
    private void Publish(string version, string url, string keyId = "vrel-20260924-059121d")
        => File.WriteAllText(Path.Combine(_releases, "VEL.json"), JsonSerializer.Serialize(new
        {
            version, url, sha256 = new string('a', 64), size = 1234, notes = "Faster restores", keyId,
            signature = Convert.ToBase64String(new byte[384]), channel = "stable",
        }));

    [Fact]
    public async Task Update_check_offers_nothing_it_cannot_trust()
    {
        // Uses the port LicensingTests also uses, hence the workspace collection; await using
        // still disposes the server when an assertion fails.
        await using var server = LicenseServerApp.Build(LicenseServerPort.Port, _releases);
        await server.StartAsync();

        // With no manifest published yet the check reports UpToDate with no offer, not a failure.
        var none = await UpdateService.CheckAsync(manual: true);
        Assert.Equal((UpdateOutcome.UpToDate, null), (none.Outcome, none.Info));

        Publish("0.9", "https://update.calbetor.com/velocity-0.9.exe");
        // A version older than the running one is UpToDate even from an allowed address; false
        // makes this a non-manual check.
        Assert.Equal(UpdateOutcome.UpToDate, (await UpdateService.CheckAsync(false)).Outcome);

        // A newer version from a host outside the allowed list is refused as Untrusted, and the
        // detail names the address as the reason.
        Publish("99.0", "https://downloads.example.org/velocity-99.exe");
        var offList = await UpdateService.CheckAsync(true);
        Assert.Equal(UpdateOutcome.Untrusted, offList.Outcome);
        Assert.Contains("not an allowed update address", offList.Detail);

        // The address is allowed now, so the refusal comes from the signature; Info is still
        // filled in, which the ApplyAsync call below needs.
        Publish("99.0", "https://update.calbetor.com/velocity-99.exe");
        var forged = await UpdateService.CheckAsync(true);
        Assert.Equal((UpdateOutcome.Untrusted, "signature does not match this package"), (forged.Outcome, forged.Detail));
        Assert.Contains("refused", UpdateService.DescribeNonUpdate(forged));
        // With a key id the check does not recognise, the detail names the key instead of the
        // signature.
        Publish("99.0", "https://update.calbetor.com/velocity-99.exe", keyId: "vrel-test");
        Assert.StartsWith("signed by unknown key", (await UpdateService.CheckAsync(true)).Detail);

        // Handed the refused offer anyway, ApplyAsync downloads nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.ApplyAsync(forged.Info!, UpdateRequestMode.Manual));
        // The staging file would be named Velocity-{version}-setup.exe; its absence shows that no
        // download began.
        Assert.False(File.Exists(Path.Combine(ReleaseTrust.StagingRoot(), "Velocity-99.0-setup.exe")));
        // The refusal is written to the update log, which is why Dispose restores the log's
        // earlier text.
        Assert.Contains("v99.0 refused: signature does not match", File.ReadAllText(UpdateService.LogFile));

        // A manifest whose version cannot be parsed gives Unavailable, an outcome separate from
        // Untrusted.
        File.WriteAllText(Path.Combine(_releases, "VEL.json"), "{\"version\":\"not a version\"}");
        Assert.Equal(UpdateOutcome.Unavailable, (await UpdateService.CheckAsync(true)).Outcome);
        await server.StopAsync();
    }

    /// <summary>
    /// Builds an unsigned envelope that passes the runner's other checks: it is addressed to this
    /// machine's hash, and its window opened an hour ago. Kind "script" carries a script with its
    /// matching SHA-256, and kind "action" names collect-diagnostics. A negative endsInHours puts
    /// the end in the past, so -0.5 ends the window half an hour ago.
    /// </summary>
    private static TaskEnvelope Env(string id, string kind = "action", string? machine = null, double endsInHours = 1,
        string keyId = "") => new()
    {
        TaskId = id, Kind = kind, Action = kind == "action" ? "collect-diagnostics" : "", Title = "Task " + id,
        Script = kind == "script" ? "Get-Date" : "", ScriptSha256 = kind == "script" ? TaskSigning.Sha256Hex("Get-Date") : "",
        Machine = machine ?? MachineFingerprint.GetMachineHash(),
        NotBeforeUtc = DateTime.UtcNow.AddHours(-1), NotAfterUtc = DateTime.UtcNow.AddHours(endsInHours),
        KeyId = keyId,
    };

    /// <summary>A well-formed signature by a key that is not CalbeTor's.</summary>
    private static string Forged(TaskEnvelope e)
    {
        // A new P-256 key on each call signs the same canonical text the runner checks, as a
        // SHA-256 DER sequence, so only the key differs from an accepted signature.
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(TaskSigning.Canonical(e)),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void Window_shows_each_notice_once_and_rolls_back_to_the_kept_version()
    {
        // Both state files are snapshotted so finally can restore them exactly; null marks a file
        // that did not exist and is deleted afterwards.
        var files = new[] { UpdateState.StateFilePath, UpdateState.KeptRecord };
        var before = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
        try
        {
            // The service updated to this version and started, then the window starts.
            UpdateState.WritePending("update", "0.9", UpdateState.Current(), "Faster restores");
            // Both the service and the UI start are recorded before the what's-new notice is
            // taken.
            UpdateState.WriteStarted("service");
            UpdateState.WriteStarted("ui");
            // TakeWhatsNew consumes the notice: the second call returns null, so the window shows
            // it only once.
            Assert.Equal("Faster restores", UpdateState.TakeWhatsNew()?.Text);
            Assert.Null(UpdateState.TakeWhatsNew());

            // Kept returns the running version and the 7 passed here as one KeptVersion record.
            UpdateState.KeepCurrent(7);
            Assert.Equal(new UpdateState.KeptVersion(UpdateState.Current(), 7), UpdateState.Kept());
            // Roll back gets as far as starting the elevated hand-over: there is no Windows PowerShell here.
            Assert.False(UpdateService.LaunchRollback(out var why));
            Assert.StartsWith("Velocity could not start the roll-back:", why);
            // The UI start after the roll-back attempt produces a manual roll-back notice, and
            // LeftVersion reports the version that was running.
            UpdateState.WriteStarted("ui");
            Assert.Equal(("manual", UpdateState.Current()), (UpdateState.TakeRollbackNotice()?.Kind, UpdateState.LeftVersion()));
            Assert.Null(UpdateState.TakeRollbackNotice());
        }
        finally
        {
            // Removes what KeepCurrent and LaunchRollback left behind: the kept folder and the
            // hand-over script in the staging root.
            Directory.Delete(UpdateState.KeptDir, true);
            File.Delete(Path.Combine(ReleaseTrust.StagingRoot(), "handover.ps1"));
            for (int i = 0; i < files.Length; i++)
                if (before[i] is null) File.Delete(files[i]);
                else File.WriteAllText(files[i], before[i]);
        }
    }

    [Fact]
    public async Task Runner_refuses_tasks_that_fail_its_checks_and_records_each()
    {
        // Maintenance is allowed and scripts are off, so each case below fails exactly one check.
        RemoteTaskSettings.Set(allowMaintenance: true, allowScripts: false);
        // It has a key id, so the rejection comes from the signature itself rather than from a
        // missing one.
        var forged = Env("forged", keyId: "vtask-20261107-2f4c821");
        forged.Signature = Forged(forged);
        var cases = new (TaskEnvelope Env, string Reason)[]
        {
            (Env("unsigned"), "the task is not signed"),
            (forged, "the signature does not match this task"),
            (Env("elsewhere", machine: new string('B', 64)), "the task is addressed to another computer"),
            (Env("expired", endsInHours: -0.5), "the task's time window has passed"),
            (Env("script", kind: "script"), "custom scripts are not allowed on this computer"),
        };
        // Every case must be rejected, and HandleAsync returns a result carrying that status for
        // each.
        foreach (var (env, _) in cases)
            Assert.Equal("Rejected", (await RemoteTaskRunner.HandleAsync(env, CancellationToken.None))!.Status);
        // A task seen before is not handled again.
        Assert.Null(await RemoteTaskRunner.HandleAsync(cases[0].Env, CancellationToken.None));

        // With maintenance off as well, an otherwise valid action task is rejected for that reason
        // alone.
        RemoteTaskSettings.Set(allowMaintenance: false, allowScripts: false);
        Assert.Equal("Rejected", (await RemoteTaskRunner.HandleAsync(Env("off"), CancellationToken.None))!.Status);

        // Read the way RemoteTasksWindow reads it: newest first.
        using var doc = JsonDocument.Parse(File.ReadAllText(RemoteTaskSettings.HistoryFile));
        // After Reverse the rows follow the order of handling: the five cases in turn, then the
        // "off" task last.
        var rows = doc.RootElement.GetProperty("history").EnumerateArray().Reverse().ToList();
        // Six rows for six distinct tasks: the repeated unsigned task added none.
        Assert.Equal(cases.Length + 1, rows.Count);
        for (var i = 0; i < cases.Length; i++)
        {
            Assert.Equal(("Task " + cases[i].Env.TaskId, "Rejected"),
                (rows[i].GetProperty("Title").GetString(), rows[i].GetProperty("Status").GetString()));
            // StartsWith, because a stored reason may carry more text after the fixed phrase.
            Assert.StartsWith(cases[i].Reason, rows[i].GetProperty("Reason").GetString());
            // The five-minute margin only checks that a recent UTC time was stored.
            Assert.True(rows[i].GetProperty("HandledUtc").GetDateTime() > DateTime.UtcNow.AddMinutes(-5));
        }
        Assert.Equal("maintenance actions are not allowed on this computer", rows[^1].GetProperty("Reason").GetString());
        // Rejected tasks leave nothing in the waiting list.
        Assert.Equal(0, doc.RootElement.GetProperty("waiting").GetArrayLength());
    }

    [Fact]
    public async Task Executor_collects_diagnostics_and_rejects_unknown_actions()
    {
        var env = Env("diag");
        // Runs the action directly, without the runner's signature and machine checks, so the
        // unsigned envelope is enough.
        var full = await TaskExecutor.RunAsync(env, CancellationToken.None);
        Assert.Equal(("Succeeded", 0), (full.Status, full.ExitCode));
        // The report pads its labels to a fixed column before each value.
        Assert.Contains("Machine             : " + Environment.MachineName, full.Output);
        Assert.Contains("Custom scripts      : off", full.Output);
        Assert.DoesNotContain("error:", full.Output);

        // A 40-byte limit cuts the report short, and the output ends with the cut marker.
        env.MaxOutputBytes = 40;
        Assert.EndsWith("[output cut at limit]", (await TaskExecutor.RunAsync(env, CancellationToken.None)).Output);
        // An action name the executor does not know is rejected rather than run.
        env.Action = "format-disk";
        Assert.Equal("Rejected", (await TaskExecutor.RunAsync(env, CancellationToken.None)).Status);
    }
}
