using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Velocity.Engine;

/// <summary>One completed file's record.</summary>
public sealed class ManifestEntry
{
    public long Size { get; set; }
    public long Mtime { get; set; }
}

/// <summary>Change identify record.</summary>
public sealed class BackupManifest
{
    public Dictionary<string, ManifestEntry> Files { get; set; } = new();

    public static BackupManifest Build(IReadOnlyList<SourceItem> items)
    {
        var m = new BackupManifest();
        foreach (var it in items)
            m.Files[it.RelativePath] = new ManifestEntry { Size = it.Length, Mtime = it.Mtime != 0 ? it.Mtime : MtimeOf(it.AbsolutePath) };
        return m;
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static BackupManifest FromJson(string json)
    {
        // Empty or unparsable JSON yields null, which the engine treats as having no baseline.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<BackupManifest>(json); }
        catch { return null; }
    }

    public bool IsChanged(SourceItem it)
    {
        if (!Files.TryGetValue(it.RelativePath, out var old)) return true;
        // Uses the same fallback as Build, so both sides hold comparable tick values.
        var mt = it.Mtime != 0 ? it.Mtime : MtimeOf(it.AbsolutePath);
        return old.Size != it.Length || old.Mtime != mt;
    }

    private static long MtimeOf(string path)
    {
        try
        {
            // Returns 0 on any error; the file then counts as changed unless the stored value is
            // also 0.
            return File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch { return 0; }
    }
}

/// <summary>Sidecar info file written beside an archive.</summary>
public sealed class BackupSidecar
{
    public string Product { get; set; } = "Velocity";
    public int SidecarVersion { get; set; } = 1;
    public string AppVersion { get; set; } = "1.0";

    public long JobId { get; set; }
    public string JobName { get; set; } = "";
    public string Type { get; set; } = "full";
    public string ChainId { get; set; } = "";
    public long? ParentSetId { get; set; }
    public string ParentArchiveFile { get; set; } = "";
    public string CreatedUtc { get; set; } = "";

    public string ArchiveFile { get; set; } = "";
    public long ArchiveSize { get; set; }
    public string ArchiveSha256 { get; set; } = "";

    public int FilesInArchive { get; set; }
    public long BytesInArchive { get; set; }

    public BackupManifest Manifest { get; set; } = new();

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    public static void TryWrite(string archiveFilePath, BackupSidecar sidecar)
    {
        // Replaces the archive's extension, so "set.zip" becomes "set.manifest.json". Failures are
        // ignored because the sidecar is optional.
        try { File.WriteAllText(System.IO.Path.ChangeExtension(archiveFilePath, ".manifest.json"), JsonSerializer.Serialize(sidecar, Pretty)); }
        catch { }
    }

    public static string PathFor(string archiveFilePath) => System.IO.Path.ChangeExtension(archiveFilePath, ".manifest.json");

    public static void TryWrite(IStorageProvider provider, string archiveKey, BackupSidecar sidecar)
    {
        try
        {
            var key = provider.ChangeExtension(archiveKey, ".manifest.json");
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(sidecar, Pretty);
            using var s = provider.OpenWrite(key);
            s.Write(json, 0, json.Length);
            // Committable streams are committed explicitly before disposal.
            if (s is ICommittableStream c) c.Commit(System.Threading.CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// Returns null on any read or parse failure.
    /// </summary>
    public static BackupSidecar TryRead(IStorageProvider provider, string sidecarKey)
    {
        try
        {
            using var s = provider.OpenRead(sidecarKey);
            using var r = new System.IO.StreamReader(s);
            return JsonSerializer.Deserialize<BackupSidecar>(r.ReadToEnd());
        }
        catch { return null; }
    }

    public static BackupSidecar TryRead(string sidecarPath)
    {
        try { return JsonSerializer.Deserialize<BackupSidecar>(File.ReadAllText(sidecarPath)); }
        catch { return null; }
    }
}
