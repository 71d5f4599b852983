/*
 * Asks the licence host for a newer release, decides whether it may be offered, and installs it
 * through a detached PowerShell script. CheckAsync fetches and judges the manifest.
 * CheckAndUpdateAsync, or a caller, passes an offer to ApplyAsync. ApplyAsync verifies the offer
 * again, downloads and checks the package, keeps the running version, records the pending change
 * and starts the hand-over, then closes this process. LaunchRollback uses the same hand-over with
 * no installer. The script waits up to 30 seconds for this process to exit before it stops
 * anything. All steps append to one log file under one lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velocity.Licensing;

namespace Velocity.Services;

public enum UpdateOutcome { UpToDate, Available, DevBuild, Untrusted, Unavailable }

public enum UpdateRequestMode { Automatic, Manual }

/// <summary>
/// Self-update. The release manifest comes from the update route of the licence host
/// (ApiConfig.BaseUrl + v1/updates/{product}/manifest; 404 = nothing released). An offer is
/// accepted only when its package address is allowed and its release signature verifies
/// (ReleaseTrust); the package is then downloaded into the staging folder and must match the
/// signed size and SHA-256. The running version is kept for a roll-back, and a hand-over script
/// waits for Velocity to stop, runs the installer, starts Velocity again and puts the kept
/// version back when the new one does not start. Every step is written to updatelog.txt.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// One shared client for manifest and package. Its timeout is infinite so a long download is
    /// not cut off; the manifest request supplies its own time limit.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Case-insensitive, so JSON names such as "sha256" or "keyId" fill the properties below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly object LogGate = new();
    private const string ServiceName = "Velocity";

    public static string LogFile => Path.Combine(VelocityPaths.Root, "updatelog.txt");

    /// <summary>
    /// Shape of the manifest JSON. FetchManifestAsync turns it into UpdateInfo, filling missing
    /// strings with "" and a missing channel with "stable".
    /// </summary>
    private sealed class ReleaseManifest
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
        public long Size { get; set; }
        public bool Mandatory { get; set; }
        public string? Notes { get; set; }
        public string? KeyId { get; set; }
        public string? Signature { get; set; }
        public string? Channel { get; set; }
    }

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { BaseAddress = new Uri(AppSettings.ApiBaseUrl), Timeout = Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"Velocity-Updater/{AppSettings.ClientVersion}");
        return c;
    }

    public static string CurrentVersion() => UpdateState.Current();

    /// <summary>A locally built copy: a Debug build, or one whose version was never stamped (the SDK's 1.0.0.0).</summary>
    public static bool IsDevBuild()
        => CurrentVersion() is "1.0.0.0" or "0.0.0"
           || typeof(UpdateService).Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;

    public static bool HasActiveRun()
    {
        // Any error reading the spool counts as no run, so it never holds back an update or a
        // roll-back.
        try { return RunSpool.RunningCount(VelocityPaths.WorkspaceDb) > 0; }
        catch { return false; }
    }

    public static async Task<UpdateCheckResult> CheckAsync(bool manual)
    {
        var who = manual ? "manual check" : "automatic check";
        UpdateInfo? info;
        try { info = await FetchManifestAsync(); }
        catch (Exception ex)
        {
            Log($"{who}: the release manifest could not be read: {ex.Message}");
            return new UpdateCheckResult(UpdateOutcome.Unavailable, null, ex.Message);
        }
        // A 404 gives null, and a release at or below the running version is not newer either.
        // ParsedCurrent turns an unparsable running version into 0.0, so any release then counts
        // as newer.
        if (info is null || info.Version <= ParsedCurrent())
            return new UpdateCheckResult(UpdateOutcome.UpToDate, info);
        // A version left by a roll-back comes back only when the user asks for it.
        if (!manual && Version.TryParse(UpdateState.LeftVersion(), out var left) && info.Version <= left)
        {
            // With v2.3 running after a roll-back from v2.4, an offer of v2.4 is passed over by
            // automatic checks but still shown to a manual one; v2.5 goes through.
            Log($"{who}: v{info.Version} passed over: a roll-back left v{left}");
            return new UpdateCheckResult(UpdateOutcome.UpToDate, info);
        }
        // Trust is judged before the dev-build test, so a development build still logs and reports
        // an offer that fails verification.
        if (!Trusted(info, out var why))
        {
            Log($"{who}: v{info.Version} refused: {why}");
            return new UpdateCheckResult(UpdateOutcome.Untrusted, info, why);
        }
        if (IsDevBuild())
            return new UpdateCheckResult(UpdateOutcome.DevBuild, info, "development build");
        return new UpdateCheckResult(UpdateOutcome.Available, info);
    }

    /// <summary>The service's hourly run: install an available update unless a backup or restore is running.</summary>
    public static async Task CheckAndUpdateAsync(UpdateRequestMode mode)
    {
        // Manual mode makes the check manual too, which also lets a version left by a roll-back
        // through.
        var result = await CheckAsync(mode == UpdateRequestMode.Manual);
        if (result.Outcome != UpdateOutcome.Available || result.Info is null) return;
        // A running backup or restore only defers the install; the next call checks again.
        if (HasActiveRun())
        {
            Log($"v{result.Info.Version} waits: a backup or restore is running");
            return;
        }
        await ApplyAsync(result.Info, mode);
    }

    /// <summary>
    /// Unavailable falls into the default arm, with the exception message as its detail.
    /// </summary>
    public static string DescribeNonUpdate(UpdateCheckResult r) => r.Outcome switch
    {
        UpdateOutcome.UpToDate => $"Velocity {CurrentVersion()} is up to date.",
        UpdateOutcome.DevBuild => $"This is a development build of Velocity ({CurrentVersion()}); it is not updated. "
                                  + $"Version {r.Info?.Version} is released.",
        UpdateOutcome.Untrusted => $"An update to v{r.Info?.Version} was offered but refused ({r.Detail}). "
                                   + "Nothing was downloaded.",
        UpdateOutcome.Available => $"Version {r.Info?.Version} is available.",
        _ => "Velocity could not check for updates: " + r.Detail,
    };

    /// <summary>
    /// Downloads, checks and hands over to the installer. The window closes afterwards; in the
    /// service the hand-over stops the service itself.
    /// </summary>
    public static async Task ApplyAsync(UpdateInfo info, UpdateRequestMode mode)
    {
        // Checked again because the info may come from a caller rather than straight from
        // CheckAsync.
        if (!Trusted(info, out var why))
        {
            Log($"v{info.Version} refused: {why}");
            throw new InvalidOperationException("The update was refused: " + why);
        }
        var from = CurrentVersion();
        Log($"{mode}: downloading v{info.Version} from {info.Url}");
        string package;
        // A failed download is logged and rethrown before anything else is changed.
        try { package = await DownloadAsync(info); }
        catch (Exception ex) { Log($"v{info.Version} download failed: {ex.Message}"); throw; }

        // Failing to keep the running version does not stop the update. The script then finds no
        // kept folder, so it neither restores nor waits for the new version.
        try { UpdateState.KeepCurrent(DbSchema()); Log($"kept v{from} for a roll-back"); }
        catch (Exception ex) { Log($"v{from} could not be kept, so no roll-back to it: {ex.Message}"); }

        // Recorded before the hand-over starts, so the change is on file before this process
        // closes.
        UpdateState.WritePending("update", from, info.Version.ToString(), info.Notes);
        // Automatic runs pass /VERYSILENT and manual runs /SILENT; both suppress message boxes and
        // forbid a restart.
        var args = mode == UpdateRequestMode.Automatic
            ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" : "/SILENT /SUPPRESSMSGBOXES /NORESTART";
        StartHandover(package, args, info.Version.ToString());
        Log($"handed over to the installer: v{from} -> v{info.Version}");
        // Closing lets the script's wait on this process end; in the service, the script's own
        // stop does that.
        CloseForHandover();
    }

    /// <summary>Goes back to the kept version: the hand-over copies it over this one and starts it.</summary>
    public static bool LaunchRollback(out string why)
    {
        var kept = UpdateState.Kept();
        if (kept is null)
        {
            why = "There is no earlier version of Velocity kept on this computer.";
            return false;
        }
        if (HasActiveRun())
        {
            why = "A backup or restore is running. Roll back after it has finished.";
            return false;
        }
        try
        {
            UpdateState.WritePending("rollback", CurrentVersion(), kept.Version, UpdateState.InstalledNotes());
            // The empty installer is left off the command line, so the script takes its roll-back
            // branch: it mirrors the kept folder over the install folder and starts Velocity.
            StartHandover("", "", kept.Version);
        }
        catch (Exception ex)
        {
            why = "Velocity could not start the roll-back: " + ex.Message;
            Log(why);
            return false;
        }
        // CurrentVersion() is still the running one here, since this process has not closed yet.
        Log($"roll-back handed over: v{CurrentVersion()} -> v{kept.Version}");
        why = "";
        CloseForHandover();
        return true;
    }

    internal static void Log(string line)
    {
        try
        {
            // The lock keeps lines from different threads of this process from interleaving;
            // timestamps are local time.
            lock (LogGate)
            {
                Directory.CreateDirectory(VelocityPaths.Root);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch { /* the log never stops an update */ }
    }

    private static Version ParsedCurrent() => Version.TryParse(CurrentVersion(), out var v) ? v : new Version(0, 0);

    private static bool Trusted(UpdateInfo info, out string why)
    {
        // The address is checked first, so a package from an address that is not allowed is
        // refused without checking the signature.
        if (!ReleaseTrust.IsAllowedPackageUrl(info.Url))
        {
            why = "the package address '" + info.Url + "' is not an allowed update address";
            return false;
        }
        // Version, hash, size, key id, signature and channel all go to the verifier, which fills
        // why when it refuses. DownloadAsync later holds the file to the same size and hash.
        return ReleaseTrust.Verify(info.Version, info.Sha256, info.SizeBytes, info.KeyId ?? "", info.Signature ?? "",
            info.Channel, out why);
    }

    private static async Task<UpdateInfo?> FetchManifestAsync()
    {
        // The manifest request is bounded by the configured TimeoutSeconds, since the client
        // itself has no limit.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(AppSettings.TimeoutSeconds));
        using var resp = await Http.GetAsync($"v1/updates/{Uri.EscapeDataString(AppSettings.ProductCode)}/manifest", cts.Token);
        // A 404 means nothing has been released and gives null, which CheckAsync reports as up to
        // date; any other failure status throws.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var m = await resp.Content.ReadFromJsonAsync<ReleaseManifest>(Json, cts.Token)
                ?? throw new FormatException("the release manifest is empty");
        // A missing or malformed version makes Version.Parse throw, which CheckAsync reports as
        // Unavailable.
        return new UpdateInfo(Version.Parse(m.Version ?? ""), m.Url ?? "", m.Sha256 ?? "", m.Mandatory, m.Notes ?? "",
            m.Size, m.KeyId, m.Signature, m.Channel ?? "stable");
    }

    /// <summary>Streams the package into the staging folder; a size or SHA-256 other than the signed one deletes it.</summary>
    private static async Task<string> DownloadAsync(UpdateInfo info)
    {
        var dir = ReleaseTrust.StagingRoot();
        Directory.CreateDirectory(dir);
        // Named by version in the staging folder; an earlier file of the same version is replaced
        // only once the new one passes.
        var file = Path.Combine(dir, $"Velocity-{info.Version}-setup.exe");
        // The download is written under a .part name first, so the final name only ever holds a
        // package that passed both checks.
        var part = file + ".part";
        try
        {
            // Reading headers first lets the body stream through the 80 KB buffer instead of being
            // held in memory whole.
            using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    size += n;
                    // Stops as soon as the running count passes the signed size. With 10,000,000
                    // signed bytes, the chunk that brings the count to 10,001,000 throws before it
                    // is written.
                    if (size > info.SizeBytes) throw new InvalidDataException("the package is larger than its signed size");
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n));
                }
            }
            var sha = Convert.ToHexStringLower(hash.GetHashAndReset());
            // A body shorter than signed is only caught here, after the stream ends.
            if (size != info.SizeBytes)
                throw new InvalidDataException($"the package has {size} bytes, not the signed {info.SizeBytes}");
            // The signed hash may be upper-case or dash-separated; both sides are compared as
            // lowercase hex.
            if (sha != info.Sha256.Replace("-", "").ToLowerInvariant())
                throw new InvalidDataException("the package's SHA-256 differs from the signed one");
            File.Move(part, file, overwrite: true);
            return file;
        }
        catch
        {
            // Any failure, including a refused size or hash, deletes the partial file and
            // rethrows; a failed delete is ignored.
            try { File.Delete(part); } catch { }
            throw;
        }
    }

    /// <summary>Highest applied workspace migration; 0 when it cannot be read.</summary>
    private static int DbSchema()
    {
        try
        {
            using var cn = VelocityDb.Open(VelocityPaths.WorkspaceDb, readOnly: true);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(MAX(version),0) FROM schema_migrations;";
            // The result goes to KeepCurrent with the kept version. Any failure, such as a missing
            // table, gives 0.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Starts the hand-over script detached. With an installer it installs and, when the new
    /// version has not started within five minutes, puts the kept version back; without one it
    /// puts the kept version back (a roll-back). A window without administrator rights starts it
    /// elevated (UAC), as WindowsServiceManager does, since it writes the install folder and stops the service.
    /// </summary>
    private static void StartHandover(string installer, string installerArgs, string to)
    {
        var dir = ReleaseTrust.StagingRoot();
        Directory.CreateDirectory(dir);
        // The script is rewritten on every hand-over from the constant below. It is written with a
        // byte-order mark so Windows PowerShell reads it as UTF-8 rather than the system code
        // page.
        var script = Path.Combine(dir, "handover.ps1");
        File.WriteAllText(script, HandoverScript, new UTF8Encoding(true));
        // In the service no executable is passed, so the script only restarts the service; a
        // window passes its own path to be started again.
        var exe = ReleaseTrust.IsSystem ? null : Environment.ProcessPath;
        var args = new StringBuilder("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass");
        // Blank values are left out: powershell.exe -File drops an empty argument.
        void Add(string name, string? value)
        {
            // Each value is wrapped in double quotes so paths with spaces stay one argument.
            if (!string.IsNullOrEmpty(value)) args.Append(' ').Append(name).Append(" \"").Append(value).Append('"');
        }
        Add("-File", script);
        // The script waits on this process id before it stops anything.
        Add("-WaitPid", Environment.ProcessId.ToString());
        Add("-Installer", installer);
        Add("-InstallerArgs", installerArgs);
        Add("-InstallDir", AppContext.BaseDirectory.TrimEnd('\\', '/'));
        Add("-KeptDir", UpdateState.KeptDir);
        Add("-To", to);
        Add("-StateFile", UpdateState.StateFilePath);
        Add("-Service", ServiceName);
        Add("-Exe", exe);
        Add("-Log", LogFile);
        Add("-Marker", UpdateState.AutoRollbackMarker);
        // Elevation is needed only when this process is neither elevated nor Local System; the
        // runas verb brings up the UAC prompt.
        var elevate = !VelocityPaths.IsElevatedOrSystem();
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            Arguments = args.ToString(),
            UseShellExecute = elevate,      // the runas verb only takes effect through the shell
            CreateNoWindow = true,
        };
        // Through the shell, CreateNoWindow has no effect, so the hidden window style keeps the
        // console out of view.
        if (elevate) { psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden; }
        // Not awaited: the script runs on after this process exits.
        Process.Start(psi);
    }

    private static void CloseForHandover()
    {
        // The service returns here and is stopped by the script itself.
        if (ReleaseTrust.IsSystem) return;
        var app = System.Windows.Application.Current;
        // Without a WPF application the process exits at once; otherwise shutdown is queued on the
        // UI thread.
        if (app is null) Environment.Exit(0);
        else app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
    }

    /// <summary>
    /// The script stops the service and every other process running from the install folder.
    /// Without an installer it mirrors the kept folder back, deleting files the kept folder lacks,
    /// then starts Velocity. A non-zero installer exit restores any kept folder and ends with that
    /// code. Otherwise it polls the state file every 5 seconds, up to 60 times, for Started.Version
    /// equal to the target. If that never appears, it stops Velocity, restores the kept version,
    /// writes the target version to the marker file and starts Velocity again.
    /// </summary>
    private const string HandoverScript = """
        param([int]$WaitPid, [string]$Installer, [string]$InstallerArgs, [string]$InstallDir, [string]$KeptDir,
              [string]$To, [string]$StateFile, [string]$Service, [string]$Exe, [string]$Log, [string]$Marker)
        function Note([string]$m) { Add-Content -LiteralPath $Log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  handover: ' + $m) }
        function Stop-Velocity {
          if (Get-Service -Name $Service -ErrorAction SilentlyContinue) { Stop-Service -Name $Service -Force -ErrorAction SilentlyContinue }
          Get-Process | Where-Object { $_.Id -ne $PID -and $_.Path -and $_.Path.StartsWith($InstallDir, 'OrdinalIgnoreCase') } |
            Stop-Process -Force -ErrorAction SilentlyContinue
        }
        function Start-Velocity {
          if (Get-Service -Name $Service -ErrorAction SilentlyContinue) { Start-Service -Name $Service -ErrorAction SilentlyContinue }
          if ($Exe) { Start-Process -FilePath $Exe }
        }
        function Restore {
          robocopy $KeptDir $InstallDir /MIR /R:2 /W:2 /NP /NFL /NDL | Out-Null
          Note "put back the kept version (robocopy $LASTEXITCODE)"
        }
        function Started { try { (Get-Content -LiteralPath $StateFile -Raw | ConvertFrom-Json).Started.Version -eq $To } catch { $false } }
        Wait-Process -Id $WaitPid -Timeout 30 -ErrorAction SilentlyContinue
        Stop-Velocity
        if (-not $Installer) { Restore; Start-Velocity; exit 0 }
        $p = Start-Process -FilePath $Installer -ArgumentList $InstallerArgs -Wait -PassThru
        Note "installer exited with $($p.ExitCode)"
        if ($p.ExitCode -ne 0 -and (Test-Path -LiteralPath $KeptDir)) { Restore }
        Start-Velocity
        if ($p.ExitCode -ne 0 -or -not (Test-Path -LiteralPath $KeptDir)) { exit $p.ExitCode }
        for ($i = 0; $i -lt 60 -and -not (Started); $i++) { Start-Sleep -Seconds 5 }
        if (Started) { Note "v$To started"; exit 0 }
        Note "v$To did not start within 5 minutes"
        Stop-Velocity
        Restore
        Set-Content -LiteralPath $Marker -Value $To
        Start-Velocity
        """;
}
