using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velocity.Licensing;
using Velocity.TaskProtocol;

namespace Velocity.Services.RemoteTasks;

/// <summary>
/// Runs the tasks CalbeTor leaves for this machine on the licence server. A licence response
/// saying tasks are pending hints the runner; the service's next tick fetches them
/// (v1/tasks/pending, with this device's token) and checks each: consent (maintenance actions or
/// scripts), this machine, the time window, CalbeTor's signature, the script's signed hash. A
/// task that passes runs through <see cref="TaskExecutor"/>; every task is reported back
/// (v1/tasks/{id}/result), recorded in the history the Remote tasks window lists and in the
/// Application event log (source Velocity). A task whose window has not opened yet waits in the
/// history file until it has.
/// </summary>
public static class RemoteTaskRunner
{
    private const string EventSource = "Velocity";
    private const int HistoryKept = 200;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly object FileGate = new();
    private static volatile bool _hinted;
    private static int _running;

    private sealed record HistoryEntry(string TaskId, string Kind, string Action, string Title, string Status,
        DateTime HandledUtc, string Reason);

    private sealed class HistoryDoc
    {
        [JsonPropertyName("waiting")] public List<TaskEnvelope> Waiting { get; set; } = new();
        [JsonPropertyName("history")] public List<HistoryEntry> History { get; set; } = new();
    }

    private sealed class PendingTasks
    {
        public List<TaskEnvelope> Tasks { get; set; } = new();
    }

    public static void Hint(bool tasksPending)
    {
        if (tasksPending) _hinted = true;
    }

    /// <summary>The service's tick: fetch and run when hinted or when a waiting task is due; one pass at a time.</summary>
    public static void MaybeRun()
    {
        if (!_hinted && !WaitingDue()) return;
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        var fetch = _hinted;
        _hinted = false;
        _ = Task.Run(async () =>
        {
            // A failed fetch is left to the next hint, which the next licence response brings.
            try { await RunPendingAsync(fetch, CancellationToken.None); }
            catch { }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    private static async Task RunPendingAsync(bool fetch, CancellationToken ct)
    {
        var tasks = TakeDueWaiting();
        if (fetch)
        {
            using var resp = await new LicenseClient().SendDeviceAsync(
                () => new HttpRequestMessage(HttpMethod.Get, "v1/tasks/pending"), ct);
            if (resp.IsSuccessStatusCode)
                tasks.AddRange((await resp.Content.ReadFromJsonAsync<PendingTasks>(Json, ct))?.Tasks ?? new());
        }
        foreach (var env in tasks)
            await HandleAsync(env, ct);
    }

    /// <summary>
    /// Checks, runs, reports and records one task. Null when the task was seen before (handled or
    /// already waiting); "Waiting" when its window opens later.
    /// </summary>
    internal static async Task<TaskOutcome?> HandleAsync(TaskEnvelope env, CancellationToken ct)
    {
        var now = TrustedClock.UtcNow;
        lock (FileGate)
        {
            var doc = Load();
            if (doc.History.Any(h => h.TaskId == env.TaskId) || doc.Waiting.Any(w => w.TaskId == env.TaskId))
                return null;
        }
        var refusal = Refusal(env, now);
        if (refusal is null && now < env.NotBeforeUtc)
        {
            Update(d => d.Waiting.Add(env));
            return new TaskOutcome("Waiting", null, "");
        }
        var outcome = refusal is null
            ? await TaskExecutor.RunAsync(env, ct)
            : new TaskOutcome("Rejected", null, refusal);
        Record(env, outcome, refusal);
        await ReportAsync(env, outcome, ct);
        if (outcome.After is not null)
        {
            try { await outcome.After(); }
            catch (Exception ex) { WriteEvent($"Remote task {env.TaskId}: the follow-up step failed: {ex.Message}", false); }
        }
        return outcome;
    }

    /// <summary>Why the task may not run here, or null.</summary>
    private static string? Refusal(TaskEnvelope env, DateTime now)
    {
        var script = env.Kind == "script";
        if (script && !RemoteTaskSettings.AllowScripts) return "custom scripts are not allowed on this computer";
        if (!script && !RemoteTaskSettings.AllowMaintenance) return "maintenance actions are not allowed on this computer";
        if (!MachineFingerprint.MatchesCurrentMachine(env.Machine)) return "the task is addressed to another computer";
        if (now > env.NotAfterUtc) return "the task's time window has passed";
        if (!TaskSigning.Verify(env, TaskTrust.Keys, out var why)) return why;
        if (script && !string.Equals(TaskSigning.Sha256Hex(env.Script), env.ScriptSha256, StringComparison.Ordinal))
            return "the script does not match its signed hash";
        return null;
    }

    private static void Record(TaskEnvelope env, TaskOutcome outcome, string? refusal)
    {
        var note = refusal ?? FirstLine(outcome.Output);
        Update(d =>
        {
            d.History.Insert(0, new HistoryEntry(env.TaskId, env.Kind, env.Action, env.Title, outcome.Status,
                DateTime.UtcNow, note));
            if (d.History.Count > HistoryKept) d.History.RemoveRange(HistoryKept, d.History.Count - HistoryKept);
        });
        var what = env.Kind == "script" ? "PowerShell script" : env.Action;
        WriteEvent($"Remote task {env.TaskId} \"{env.Title}\" ({what}): {outcome.Status}"
                   + (note.Length > 0 ? " - " + note : ""), outcome.Status == "Succeeded");
    }

    private static async Task ReportAsync(TaskEnvelope env, TaskOutcome outcome, CancellationToken ct)
    {
        try
        {
            var body = new { status = outcome.Status, exitCode = outcome.ExitCode, output = outcome.Output };
            using var resp = await new LicenseClient().SendDeviceAsync(
                () => new HttpRequestMessage(HttpMethod.Post, $"v1/tasks/{Uri.EscapeDataString(env.TaskId)}/result")
                    { Content = JsonContent.Create(body) }, ct);
        }
        catch { /* the history and the event log hold the result */ }
    }

    private static void WriteEvent(string message, bool ok)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (!EventLog.SourceExists(EventSource)) EventLog.CreateEventSource(EventSource, "Application");
            EventLog.WriteEntry(EventSource, message, ok ? EventLogEntryType.Information : EventLogEntryType.Warning);
        }
        catch { /* no event log: the history still has it */ }
    }

    private static bool WaitingDue()
    {
        var now = TrustedClock.UtcNow;
        lock (FileGate) return Load().Waiting.Any(w => w.NotBeforeUtc <= now);
    }

    private static List<TaskEnvelope> TakeDueWaiting()
    {
        var now = TrustedClock.UtcNow;
        var due = new List<TaskEnvelope>();
        Update(d =>
        {
            due.AddRange(d.Waiting.Where(w => w.NotBeforeUtc <= now));
            d.Waiting.RemoveAll(w => w.NotBeforeUtc <= now);
        });
        return due;
    }

    private static string FirstLine(string s)
    {
        var line = s.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return line.Length <= 160 ? line : line[..160] + "…";
    }

    private static HistoryDoc Load()
    {
        try
        {
            return File.Exists(RemoteTaskSettings.HistoryFile)
                ? JsonSerializer.Deserialize<HistoryDoc>(File.ReadAllText(RemoteTaskSettings.HistoryFile), Json) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    private static void Update(Action<HistoryDoc> change)
    {
        lock (FileGate)
        {
            var doc = Load();
            change(doc);
            RemoteTaskSettings.EnsureRoot();
            var tmp = RemoteTaskSettings.HistoryFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, RemoteTaskSettings.HistoryFile, overwrite: true);
        }
    }
}
