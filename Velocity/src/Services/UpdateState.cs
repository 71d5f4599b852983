using System.Text.Json;
using Velocity.Licensing;

namespace Velocity.Services;

/// <summary>
/// What the updater remembers between versions, in update-state.json in the workspace (which the
/// window and the service both write): the change handed over to the installer (update or
/// roll-back), the version each process last started as, the release notes of each installed
/// version, and the one-time notices the window shows after an update ("what's new") or a
/// roll-back. The copy of the previous version kept for a roll-back lives in <see cref="KeptDir"/>;
/// its record (version and schema) is <see cref="KeptRecord"/>, in the workspace where a window can read it.
/// </summary>
public static class UpdateState
{
    public sealed record KeptVersion(string Version, int Schema);
    public sealed record RollbackNotice(string Kind, string From, string To, string Notes);
    public sealed record WhatsNew(string Version, string Text);
    public sealed record Change(string Kind, string From, string To, string Notes);
    public sealed record StartedAs(string Version, string Process, DateTime Utc);

    private sealed class StateFile
    {
        public Change? Pending { get; set; }
        public StartedAs? Started { get; set; }
        public Dictionary<string, string> Notes { get; set; } = new();
        public RollbackNotice? Rollback { get; set; }
        public WhatsNew? News { get; set; }
        /// <summary>The version a roll-back left: automatic updates pass it over (and anything older).</summary>
        public string? LeftVersion { get; set; }
    }

    private static readonly object Gate = new();
    public static string StateFilePath => Path.Combine(VelocityPaths.Workspace, "update-state.json");
    public static string KeptDir => Path.Combine(VelocityPaths.Root, "Update", "Kept");
    public static string KeptRecord => Path.Combine(VelocityPaths.Workspace, "kept.json");
    /// <summary>Written by the installer hand-over when it had to put the kept version back.</summary>
    public static string AutoRollbackMarker => Path.Combine(VelocityPaths.Workspace, "update-rolled-back");

    /// <summary>The version of the running build.</summary>
    public static string Current() => AppSettings.ClientVersion;

    public static string InstalledNotes()
    {
        lock (Gate) return Load().Notes.TryGetValue(Current(), out var n) ? n : "";
    }

    public static KeptVersion? Kept()
    {
        try { return JsonSerializer.Deserialize<KeptVersion>(File.ReadAllText(KeptRecord)); }
        catch { return null; }
    }

    /// <summary>The first <paramref name="maxLines"/> non-blank lines, with "…" when there were more.</summary>
    public static string Short(string? text, int maxLines)
    {
        var lines = (text ?? "").Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        return string.Join("\n", lines.Take(maxLines)) + (lines.Count > maxLines ? "\n…" : "");
    }

    /// <summary>The version a roll-back left, which automatic updates do not reinstall.</summary>
    public static string? LeftVersion() { lock (Gate) return Load().LeftVersion; }

    public static RollbackNotice? TakeRollbackNotice() => Take(s => s.Rollback, s => s.Rollback = null);
    public static WhatsNew? TakeWhatsNew() => Take(s => s.News, s => s.News = null);

    /// <summary>
    /// Called when a process of this version has started. Settles a change handed over before:
    /// an update that arrived becomes a "what's new" notice, a roll-back a roll-back notice; an
    /// update that did not arrive is either one the hand-over rolled back (its marker) or one the
    /// installer did not complete (logged only).
    /// </summary>
    public static void WriteStarted(string processKind)
    {
        var cur = Current();
        lock (Gate)
        {
            var s = Load();
            if (s.Pending is { } p)
            {
                var rolledBack = File.Exists(AutoRollbackMarker);
                if (p.Kind == "update" && p.To == cur)
                {
                    s.Notes[cur] = p.Notes;
                    s.News = new WhatsNew(cur, p.Notes);
                }
                else if (p.Kind == "rollback" && p.To == cur)
                    s.Rollback = new RollbackNotice("manual", p.From, p.To, p.Notes);
                else if (p.Kind == "update" && rolledBack)
                    s.Rollback = new RollbackNotice("auto", p.To, cur, p.Notes);
                else
                    UpdateService.Log($"v{p.To} was not installed; still on v{cur}");
                if (s.Rollback is { } r && r.To == cur) s.LeftVersion = r.From;
                s.Pending = null;
                try { File.Delete(AutoRollbackMarker); } catch { }
            }
            s.Started = new StartedAs(cur, processKind, DateTime.UtcNow);
            // A start that can't be recorded (logged) goes on all the same.
            try { Save(s); } catch (Exception ex) { UpdateService.Log($"{processKind}: start not recorded: {ex.Message}"); }
        }
    }

    internal static void WritePending(string kind, string from, string to, string notes)
    {
        lock (Gate)
        {
            var s = Load();
            s.Pending = new Change(kind, from, to, notes);
            Save(s);
        }
    }

    /// <summary>Copies the running build's folder to <see cref="KeptDir"/>, replacing the copy kept before and its record.</summary>
    internal static void KeepCurrent(int schema)
    {
        var src = AppContext.BaseDirectory;
        if (Directory.Exists(KeptDir)) Directory.Delete(KeptDir, recursive: true);
        Directory.CreateDirectory(KeptDir);   // refused without the rights: the copy kept before stays, with its record
        File.Delete(KeptRecord);
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(KeptDir, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        File.WriteAllText(KeptRecord, JsonSerializer.Serialize(new KeptVersion(Current(), schema)));
    }

    private static T? Take<T>(Func<StateFile, T?> get, Action<StateFile> clear) where T : class
    {
        lock (Gate)
        {
            var s = Load();
            var v = get(s);
            if (v is not null) { clear(s); try { Save(s); } catch { } }
            return v;
        }
    }

    private static StateFile Load()
    {
        try { return JsonSerializer.Deserialize<StateFile>(File.ReadAllText(StateFilePath)) ?? new StateFile(); }
        catch { return new StateFile(); }
    }

    private static void Save(StateFile s)
    {
        Directory.CreateDirectory(VelocityPaths.Workspace);
        var tmp = StateFilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, StateFilePath, overwrite: true);
    }
}
