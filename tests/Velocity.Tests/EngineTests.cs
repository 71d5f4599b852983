/*
 * Sets up a throwaway source tree and a job in a workspace database, then runs the backup and
 * restore engines against local folders and checks the archives, sidecars and database rows they
 * leave behind. EngineTestBase keeps the files on disk and the expected Files map in step through
 * Put and Remove, so AssertTree can compare any restored folder with the current source. Each test
 * builds its source with Source, runs Backup into a ZipLocalDestination and reads results back
 * through Names, Scalar, the sidecar or a restore. The cases cover full, password-split,
 * incremental, skipped, corrupted and glob-filtered runs.
 */
using Velocity.Engine;
using Velocity.Services;

namespace Velocity.Tests;

/// <summary>
/// A file job's source tree (folders docs/ and pics/, the single file note.txt) and the engine as the
/// program joins it: BackupEngine with the workspace recorder on a private copy of the workspace database.
/// Files maps each archive path to the bytes the source holds now.
/// </summary>
public abstract class EngineTestBase : IDisposable
{
    protected readonly string Db;
    /// <summary>
    /// The job's own path list is empty; every backup takes its files from the MultiPathSource
    /// passed in the request instead.
    /// </summary>
    protected readonly long Job;
    protected readonly string Dir = Directory.CreateTempSubdirectory("vt-engine-").FullName;
    protected readonly Dictionary<string, byte[]> Files = new();
    /// <summary>
    /// Fixed seed 4, so the random file contents are the same on every run.
    /// </summary>
    private readonly Random _random = new(4);

    protected EngineTestBase(WorkspaceFixture ws)
    {
        Db = ws.NewDb();
        Job = new SqliteJobWriter(Db).CreateJob(new JobDraft
        {
            Name = "Files", DataKind = "file",
            Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["paths"] = "[]" } }
        });
        // The "_files/" key is the archive path of the single-file entry; on disk it sits at
        // src/note.txt (see SrcPath).
        Put("docs/a.txt", "alpha"u8.ToArray());
        Put("docs/sub/b.bin", Bytes(150_000));
        Put("pics/c.jpg", Bytes(20_000));
        Put("_files/note.txt", "note"u8.ToArray());
    }

    protected byte[] Bytes(int n)
    {
        var b = new byte[n];
        _random.NextBytes(b);
        return b;
    }

    /// <summary>
    /// Strips the 7-character "_files/" prefix: "_files/note.txt" maps to Dir/src/note.txt, while
    /// "docs/a.txt" maps to Dir/src/docs/a.txt.
    /// </summary>
    protected string SrcPath(string rel) => Path.Combine(Dir, "src", rel.StartsWith("_files/") ? rel[7..] : rel);

    /// <summary>
    /// Writes the disk and the expected map together. Putting an existing key overwrites both, so
    /// AssertTree then expects the new bytes.
    /// </summary>
    protected void Put(string rel, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SrcPath(rel))!);
        File.WriteAllBytes(SrcPath(rel), data);
        Files[rel] = data;
    }

    /// <summary>
    /// Keeps the expectation in step with the disk, so a restore must not bring the file back.
    /// </summary>
    protected void Remove(string rel)
    {
        File.Delete(SrcPath(rel));
        Files.Remove(rel);
    }

    protected string NewDir(string name) => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;

    /// <summary>
    /// Three entries: docs with its per-folder excludes resolved through SrcPath, pics, and
    /// note.txt as a file entry. The include and exclude glob strings are passed through unchanged.
    /// </summary>
    protected MultiPathSource Source(string include = "", string exclude = "", params string[] excludedFolders) => new(new List<MultiPathSource.Entry>
    {
        new() { Path = SrcPath("docs"), Excludes = excludedFolders.Select(SrcPath).ToList() },
        new() { Path = SrcPath("pics") },
        new() { Type = "file", Path = SrcPath("_files/note.txt") },
    }, include, exclude);

    /// <summary>
    /// Every run verifies after packing and records into this test's database. With no snapshot
    /// given, the pass-through NullSnapshotProvider is used.
    /// </summary>
    protected RunOutcome Backup(IBackupDestination destination, string type = "full", IBackupSource? source = null, ISnapshotProvider? snapshot = null)
        => new BackupEngine().Run(new BackupRequest
        {
            JobId = Job, JobName = "Files", ArchiveBaseName = "files", BackupType = type, VerifyAfter = true,
            Source = source ?? Source(), Destination = destination, Recorder = new SqliteExecutionRecorder(Db),
            Snapshot = snapshot ?? new NullSnapshotProvider(),
        }, null, CancellationToken.None);

    /// <summary>
    /// By default the archive is read through a local storage provider; the Drive tests pass their
    /// own provider instead.
    /// </summary>
    protected static RestoreOutcome Restore(string archive, string target, string? password = null, IStorageProvider? provider = null)
        => new RestoreEngine().Restore(new RestoreRequest
        {
            ArchiveProvider = provider ?? new LocalStorageProvider(""), ArchivePath = archive, TargetFolder = target, Password = password
        }, null, CancellationToken.None);

    /// <summary>
    /// Lists file entries only, sorted ordinally, so the result compares directly with
    /// Files.Keys.Order.
    /// </summary>
    protected static string[] Names(string archive, string? password = null)
        => SevenZipPacker.ListEntries(archive, password).Where(e => !e.IsDirectory).Select(e => e.Name).Order(StringComparer.Ordinal).ToArray();

    /// <summary>The folder holds exactly the source's files, byte for byte.</summary>
    protected void AssertTree(string dir)
    {
        // Backslashes become forward slashes so Windows paths match the archive-style keys in
        // Files.
        var actual = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllBytes);
        // The key sets are compared first, so an extra or missing file fails before any byte
        // comparison.
        Assert.Equal(Files.Keys.Order(StringComparer.Ordinal), actual.Keys.Order(StringComparer.Ordinal));
        foreach (var (rel, bytes) in Files) Assert.Equal(bytes, actual[rel]);
    }

    /// <summary>
    /// Opens a fresh connection on each call and binds the id as $id.
    /// </summary>
    protected object? Scalar(string sql, long id)
    {
        using var c = VelocityDb.Open(Db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar();
    }

    public virtual void Dispose()
    {
        // Clears the job's file snapshot before the temp tree is deleted. A failed delete is
        // swallowed, so cleanup never fails a test.
        JobFileSnapshot.Delete(Job);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[Collection("workspace")]
public sealed class EngineTests : EngineTestBase
{
    public EngineTests(WorkspaceFixture ws) : base(ws) { }

    [Fact]
    public void Full_backup_to_a_local_folder_is_listed_recorded_and_restored_byte_for_byte()
    {
        var dest = NewDir("dest");
        var run = Backup(new ZipLocalDestination(dest));

        Assert.True(run.Success && !run.Partial, run.Message);
        // The archive lands in a folder named for the local date under dest and takes its name
        // from ArchiveBaseName.
        Assert.Equal(Path.Combine(dest, DateTime.Now.ToString("yyyy-MM-dd"), "files.7z"), run.ArchivePath);
        Assert.Equal(Files.Keys.Order(StringComparer.Ordinal), Names(run.ArchivePath));
        Assert.Contains(SevenZipPacker.ListEntries(run.ArchivePath, null), e => e.Name == "docs/sub/b.bin" && e.Size == 150_000);
        var sidecar = BackupSidecar.TryRead(BackupSidecar.PathFor(run.ArchivePath))!;
        // The sidecar next to the archive records the type, and all four files appear both as
        // packed and in the manifest.
        Assert.Equal(("full", 4, 4), (sidecar.Type, sidecar.FilesInArchive, sidecar.Manifest.Files.Count));
        // The join proves the recorder wrote the execution, backup set and archive rows as one
        // linked chain.
        Assert.Equal("success|files.7z|full", Scalar("SELECT e.status || '|' || a.file_name || '|' || s.type FROM executions e " +
            "JOIN backup_sets s ON s.execution_id=e.id JOIN archives a ON a.backup_set_id=s.id WHERE e.id=$id;", run.ExecutionId));

        var target = NewDir("restored");
        Assert.True(Restore(run.ArchivePath, target).Success);
        AssertTree(target);
    }

    [Fact]
    public void Password_with_encrypted_names_split_into_parts_opens_only_with_the_password()
    {
        // b.bin alone is 150,000 random bytes, which do not compress, so 64 KiB parts give at
        // least three volumes (.001 to .003).
        var run = Backup(new ZipLocalDestination(NewDir("dest"), password: "s3cret", encryptFileNames: true, chunkBytes: 64 * 1024));

        Assert.True(run.Success, run.Message);
        Assert.EndsWith("files.7z.001", run.ArchivePath);
        // [..^4] drops ".001", giving the base name for the third part.
        Assert.True(File.Exists(run.ArchivePath[..^4] + ".003"));
        Assert.True(SevenZipPacker.IsEncrypted(run.ArchivePath));
        // With encrypted names, even listing needs the password.
        Assert.ThrowsAny<Exception>(() => SevenZipPacker.ListEntries(run.ArchivePath, null));
        Assert.False(SevenZipPacker.Test(run.ArchivePath, "wrong"));
        Assert.Equal(Files.Keys.Order(StringComparer.Ordinal), Names(run.ArchivePath, "s3cret"));

        Assert.False(Restore(run.ArchivePath, NewDir("nopw")).Success);
        var target = NewDir("restored");
        Assert.True(Restore(run.ArchivePath, target, "s3cret").Success);
        AssertTree(target);
    }

    [Fact]
    public void Incremental_packs_only_the_change_and_the_chain_restores_the_newest_state()
    {
        var dest = new ZipLocalDestination(NewDir("dest"));
        // As the scheduled runner builds it: off Windows the change journal is unavailable, so it walks.
        IBackupSource Usn(string mode) => new UsnAcceleratedSource(Source(), Job, Db, mode, NullRunLog.Instance);

        // One full run, then edits, then an incremental run, then a second incremental with
        // nothing changed.
        var full = Backup(dest, "full", Usn("full"));
        Put("docs/a.txt", "alpha, longer now"u8.ToArray());
        Put("docs/new.txt", "new"u8.ToArray());
        Remove("pics/c.jpg");
        var inc = Backup(dest, "incremental", Usn("incremental"));
        var none = Backup(dest, "incremental", Usn("incremental"));

        Assert.True(full.Success && inc.Success && none.Success, full.Message + inc.Message + none.Message);
        Assert.Equal("incremental", inc.BackupType);
        // Only the changed and added files are packed; the removed c.jpg is absent.
        Assert.Equal(new[] { "docs/a.txt", "docs/new.txt" }, Names(inc.ArchivePath));
        // A run with no changes writes no archive but is still recorded as a success.
        Assert.Null(none.ArchivePath);
        Assert.Equal("success", Scalar("SELECT status FROM executions WHERE id=$id;", none.ExecutionId));

        // Resolves from the incremental's sidecar back to its full base, oldest first.
        var chain = SidecarChainResolver.Resolve(inc.ArchivePath);
        Assert.Equal(new[] { full.ArchivePath, inc.ArchivePath }, chain.ArchivePaths);
        var target = NewDir("restored");
        Assert.True(new RestoreEngine().RestoreChain(chain.ArchivePaths, target, null, CancellationToken.None).Success);
        // Files no longer holds c.jpg, so the chain restore must leave out the deleted file.
        AssertTree(target);
    }

    /// <summary>Vanishes a file between the scan and the pack, as a file deleted during the run does.</summary>
    private sealed class Vanish(string path) : ISnapshotProvider
    {
        /// <summary>
        /// Deletes the file at snapshot time and then acts as its own no-op session.
        /// </summary>
        public ISnapshotSession Begin(IEnumerable<string> sourcePaths, CancellationToken ct = default)
        {
            File.Delete(path);
            return new NullSnapshotProvider();
        }
    }

    [Fact]
    public void Locked_and_vanished_files_are_skips_the_next_run_packs_them_and_a_corrupted_archive_is_refused()
    {
        var dest = new ZipLocalDestination(NewDir("dest"));
        RunOutcome run;
        // The exclusive lock stays open for the whole run, so a.txt cannot be read.
        using (new FileStream(SrcPath("docs/a.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            run = Backup(dest, snapshot: new Vanish(SrcPath("pics/c.jpg")));
        // The file is gone from disk, so it leaves the expectation too.
        Files.Remove("pics/c.jpg");

        Assert.True(run.Success && run.Partial, run.Message);
        // Two skips: the locked a.txt and the vanished c.jpg.
        Assert.Equal(2, run.FilesSkipped);
        Assert.Equal(new[] { "_files/note.txt", "docs/sub/b.bin" }, Names(run.ArchivePath));
        Assert.Equal("partial", Scalar("SELECT status FROM executions WHERE id=$id;", run.ExecutionId));
        // Not in the manifest, so the next incremental takes the file that was locked.
        var inc = Backup(dest, "incremental");
        Assert.Equal(new[] { "docs/a.txt" }, Names(inc.ArchivePath));
        // A database bundle packs without a skip sink: a missing member fails it.
        Assert.ThrowsAny<IOException>(() => new SevenZipArchiver().Create(Path.Combine(Dir, "bundle.7z"), Dir, new[] { "db.bak" }, 5, null, false));

        var local = new LocalStorageProvider("");
        // The intact archive verifies first, so the later failure comes from the flipped byte
        // alone.
        Assert.True(BackupVerifier.Verify(local, run.ArchivePath, null, null, CancellationToken.None).Ok);
        var bytes = File.ReadAllBytes(run.ArchivePath);
        // XOR with 0xFF flips every bit of the middle byte.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(run.ArchivePath, bytes);
        var verify = BackupVerifier.Verify(local, run.ArchivePath, null, null, CancellationToken.None);
        Assert.False(verify.Ok, verify.Message);
        var restore = Restore(run.ArchivePath, NewDir("restored"));
        Assert.False(restore.Success);
        // Restore reports the damage rather than writing partial output.
        Assert.Contains("damaged", restore.Message);
    }

    [Fact]
    public void Globs_and_per_folder_excludes_select_the_files_and_a_missing_folder_is_a_skip()
    {
        Put("docs/tmp/x.txt", "tmp"u8.ToArray());
        Put("docs/sub/trace.log", "log"u8.ToArray());
        var source = Source(include: "docs/*;_files/*", exclude: "*.log", SrcPath("docs/tmp"));

        Assert.Equal(new[] { "_files/note.txt", "docs/a.txt", "docs/sub/b.bin" },
            source.Enumerate().Select(i => i.RelativePath).Order(StringComparer.Ordinal));
        Assert.Empty(source.Skipped);
        // A path under an excluded folder does not map to an archive path.
        Assert.False(source.TryMap(SrcPath("docs/tmp/x.txt"), out _));
        Assert.True(source.TryMap(SrcPath("docs/sub/b.bin"), out var rel) && rel == "docs/sub/b.bin");

        Directory.Delete(SrcPath("pics"), true);
        var again = Source();
        again.Enumerate();
        var skip = Assert.Single(again.Skipped);
        // The missing folder becomes a directory skip recorded at the "scan" stage.
        Assert.Equal((SrcPath("pics"), true, "scan"), (skip.Path, skip.IsDirectory, skip.Stage));
        // A second folder and a second file of the same names, from elsewhere, keep paths of their own.
        var other = NewDir("other/docs");
        File.WriteAllText(Path.Combine(Dir, "other", "note.txt"), "other note");
        var both = new MultiPathSource(new List<MultiPathSource.Entry>
        {
            new() { Path = SrcPath("docs") }, new() { Path = other },
            new() { Type = "file", Path = SrcPath("_files/note.txt") }, new() { Type = "file", Path = Path.Combine(Dir, "other", "note.txt") },
        });
        // Written after the source is built and before Enumerate runs, so it is still picked up.
        File.WriteAllText(Path.Combine(other, "a.txt"), "other alpha");
        // Name clashes get a " (2)" suffix: the second docs becomes "docs (2)" and the second note
        // becomes "note (2).txt".
        Assert.Equal(new[] { "_files/note (2).txt", "_files/note.txt", "docs (2)/a.txt", "docs/a.txt" },
            both.Enumerate().Select(i => i.RelativePath).Where(r => r.EndsWith("a.txt") || r.StartsWith("_files/")).Order(StringComparer.Ordinal));
        Assert.True(both.TryMap(Path.Combine(Dir, "other", "note.txt"), out var fileRel) && fileRel == "_files/note (2).txt");
    }
}
