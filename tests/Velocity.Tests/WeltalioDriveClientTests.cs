/*
 * Runs the Drive client and DriveTransfer against a DriveServer hosted in this process, on a
 * loopback port chosen at start, with a fresh temporary data folder and 1 MiB parts.
 * InitializeAsync must finish before any test reads _url, and DisposeAsync stops the server before
 * deleting its folder. OpenAsync registers the machine, begins a set for a run key and adds one
 * archive, so each test starts from an open set. Volumes are uploaded encrypted under the key from
 * KeyAsync. The stored object bytes are read from the data folder to check the ciphertext, and
 * downloads look up their key by version.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Weltalio.Drive.Client;
using Weltalio.Drive.Contracts;
using Weltalio.Drive.Stub;

namespace Velocity.Tests;

/// <summary>
/// The Weltalio Drive client library (002) against the Drive stand-in, hosted in this process on
/// 127.0.0.1 with a free port and 1 MiB parts, and stopped after each test.
/// </summary>
public sealed class WeltalioDriveClientTests : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "drive-test-" + Guid.NewGuid().ToString("n"));
    private WebApplication _server = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port; the real address is read from Urls
        // once the server has started.
        _server = DriveServer.Build(["--urls", "http://127.0.0.1:0", "--data", _data, "--part-bytes", "1048576"]);
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }

    /// <summary>A client as a new process would make it, with the token handed over directly.</summary>
    private DriveClient Client() => new(_url, _ => Task.FromResult("device-token-1"));

    /// <summary>
    /// Calling this again with the same run key returns the same open set and archive, which the
    /// resume test relies on.
    /// </summary>
    private static async Task<(SetInfo Set, ArchiveInfo Archive)> OpenAsync(DriveClient api, string runKey, short volumes)
    {
        await api.RegisterAsync(new RegisterMachineRequest("HASH", "host", "linux", "1.0"));
        var set = await api.BeginSetAsync(new BeginSetRequest(new JobRef("velocity-1", "Job 1", JobKinds.Files, null!, null),
            runKey, SetTypes.Full, null!, null!, 1, 1, 1, null, null));
        return (set, await api.AddArchiveAsync(set.SetId, new AddArchiveRequest("job/a.7z", null!, volumes)));
    }

    [Fact]
    public async Task Volume_round_trips_encrypted_and_a_wrong_key_or_changed_byte_fails()
    {
        var api = Client();
        var transfer = new DriveTransfer(api);
        // 5 MiB plus 123 bytes makes six 1 MiB parts, the last of them 123 bytes.
        var plain = RandomNumberGenerator.GetBytes(5 * 1024 * 1024 + 123);   // two segments, six parts
        var (set, archive) = await OpenAsync(api, "e1", 1);
        var key = await api.KeyAsync();

        var volume = await transfer.UploadVolumeAsync(set.SetId, archive.ArchiveId, 0, new MemoryStream(plain), plain.Length, key);
        // The server keeps each volume as objects/v{VolumeId} under its data folder.
        var stored = Path.Combine(_data, "objects", "v" + volume.VolumeId);
        var cipher = await File.ReadAllBytesAsync(stored);
        // The stored size must equal the format's cipher length for this plain length, and the
        // first 4096 bytes after the header must differ from the plaintext.
        Assert.Equal(DdFormat.CipherLength(plain.Length), cipher.Length);
        Assert.False(cipher.AsSpan(DdFormat.HeaderSize, 4096).SequenceEqual(plain.AsSpan(0, 4096)));

        var link = await api.VolumeDownloadAsync(set.SetId, volume.VolumeId);
        var output = new MemoryStream();
        // The callback is given the key version the stream names, and the SHA-256 returned must
        // equal the one on the download link.
        var sha = await transfer.DownloadAsync(link.Url, output, v => api.KeyAsync(v));
        Assert.Equal(plain, output.ToArray());
        Assert.Equal(link.Sha256, sha);

        // The same key bytes under a different version number still fail, so the version takes
        // part in decryption.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => transfer.DownloadAsync(link.Url, new MemoryStream(),
            v => Task.FromResult(new DriveKey(v + 1, key.Key))));
        // Flipping one bit in the middle of the stored object must make decryption fail.
        cipher[cipher.Length / 2] ^= 1;
        await File.WriteAllBytesAsync(stored, cipher);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => transfer.DownloadAsync(link.Url, new MemoryStream(),
            v => api.KeyAsync(v)));
    }

    [Fact]
    public async Task Resumed_upload_skips_stored_volumes_then_commits_lists_and_downloads()
    {
        var file = RandomNumberGenerator.GetBytes(300_000);
        // Volume(seq) views 100,000 bytes starting at seq × 100,000, so seq 2 covers bytes 200,000
        // to 299,999.
        Stream Volume(int seq) => new MemoryStream(file, seq * 100_000, 100_000);

        var first = Client();
        var (set, archive) = await OpenAsync(first, "e7", 3);
        var key = await first.KeyAsync();
        // The first process uploads only volumes 0 and 1 of the three.
        for (short seq = 0; seq < 2; seq++)
            await new DriveTransfer(first).UploadVolumeAsync(set.SetId, archive.ArchiveId, seq, Volume(seq), 100_000, key);

        // The run starts again in a new process: the same run key gives back the open set and its
        // stored volumes, which are skipped without reading a byte of them.
        var api = Client();
        var transfer = new DriveTransfer(api);
        var (again, resumed) = await OpenAsync(api, "e7", 3);
        Assert.Equal((set.SetId, SetStates.Open, archive.ArchiveId), (again.SetId, again.State, resumed.ArchiveId));
        Assert.Equal(2, resumed.Volumes.Count(v => v.State == VolumeStates.Uploaded));
        for (short seq = 0; seq < 3; seq++)
        {
            // Stored volumes are passed Stream.Null with their full length and still come back
            // Uploaded.
            var v = await transfer.UploadVolumeAsync(set.SetId, archive.ArchiveId, seq, seq < 2 ? Stream.Null : Volume(seq), 100_000, key);
            Assert.Equal(VolumeStates.Uploaded, v.State);
        }

        var manifest = Encoding.UTF8.GetBytes("{\"files\":[\"job/a.7z\"]}");
        // The manifest is uploaded encrypted, and its reference commits the set, which then lists
        // as Committed.
        await api.CommitAsync(set.SetId, await transfer.UploadManifestAsync(set.SetId, manifest, key));
        var listed = Assert.Single((await api.JobSetsAsync("velocity-1", null, null, 10)).Items);
        Assert.Equal((set.SetId, SetStates.Committed), (listed.SetId, listed.State));

        var output = new MemoryStream();
        // Downloading the volumes in Seq order and appending them to one stream rebuilds the
        // original file.
        foreach (var v in (await api.GetSetAsync(set.SetId)).Archives.Single().Volumes.OrderBy(v => v.Seq))
            await transfer.DownloadAsync((await api.VolumeDownloadAsync(set.SetId, v.VolumeId)).Url, output, k => api.KeyAsync(k));
        Assert.Equal(file, output.ToArray());
        var back = await transfer.DownloadBytesAsync((await api.ManifestDownloadAsync(set.SetId)).Url, v => api.KeyAsync(v));
        Assert.Equal(manifest, back);
    }
}
