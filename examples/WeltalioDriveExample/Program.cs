// Uploads a file as a one-volume set through DriveTransfer, commits it, lists the job's sets and
// downloads the file back, against the Weltalio Drive stand-in (stubs/WeltalioDriveServer).
//   dotnet run --project examples/WeltalioDriveExample -- <api url> <token> <file>
using System.Text;
using Weltalio.Drive.Client;
using Weltalio.Drive.Contracts;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: WeltalioDriveExample <api url> <token> <file>");
    return 2;
}
var (url, token, path) = (args[0], args[1], args[2]);
// The same token is handed back for every request, since the bearer callback ignores its
// cancellation token.
var api = new DriveClient(url, _ => Task.FromResult(token));
var transfer = new DriveTransfer(api);

var machine = await api.RegisterAsync(new RegisterMachineRequest("EXAMPLE", Environment.MachineName, Environment.OSVersion.ToString(), "example"));
// No version is passed, so the API decides which tenant key comes back; its version is what the
// upload seals with.
var key = await api.KeyAsync();
Console.WriteLine($"machine {machine.MachineId} of {machine.CustomerName}, tenant key v{key.Version}");

var length = new FileInfo(path).Length;
var name = Path.GetFileName(path);
// The run key is the UTC time down to milliseconds, so each start opens a new set rather than
// getting back the one already held for this job and run key.
var set = await api.BeginSetAsync(new BeginSetRequest(new JobRef("example", "Example job", JobKinds.Files, "", null),
    "x" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), SetTypes.Full, null!, null!, length, length, 1, null, null));
var archive = await api.AddArchiveAsync(set.SetId, new AddArchiveRequest(name, "", 1));
await using (var plain = File.OpenRead(path))
{
    // Volume index 0 of the single archive; the declared length must match the file, or the
    // encrypting stream throws when the file ends early.
    var volume = await transfer.UploadVolumeAsync(set.SetId, archive.ArchiveId, 0, plain, length, key);
    Console.WriteLine($"uploaded {name}: {length:n0} bytes, {volume.Bytes:n0} encrypted, SHA-256 {volume.Sha256}");
}
var manifest = await transfer.UploadManifestAsync(set.SetId, Encoding.UTF8.GetBytes($"{{\"files\":[\"{name}\"]}}"), key);
// The manifest upload returns the value passed here as the manifest's SHA-256.
var commit = await api.CommitAsync(set.SetId, manifest);
Console.WriteLine($"set {commit.SetId} committed: {commit.StoredBytes:n0} bytes, locked until {commit.LockUntil:u}");

foreach (var s in (await api.JobSetsAsync("example", null, null, 10)).Items)
    Console.WriteLine($"  set {s.SetId} run {s.RunKey} state {s.State} {s.StoredBytes:n0} bytes");

// Single throws unless there is exactly one archive and one volume, which holds because only one
// of each was added above.
var stored = (await api.GetSetAsync(set.SetId)).Archives.Single().Volumes.Single();
var link = await api.VolumeDownloadAsync(set.SetId, stored.VolumeId);
var target = path + ".restored";
await using (var output = File.Create(target))
{
    // The key callback fetches a tenant key by the version it is given, so a download can ask for
    // the key version an object was sealed with.
    var sha = await transfer.DownloadAsync(link.Url, output, v => api.KeyAsync(v));
    Console.WriteLine($"downloaded to {target}; SHA-256 {(sha == link.Sha256 ? "matches" : "DOES NOT MATCH")} the upload");
}
// The whole files are compared byte for byte; the exit code is 1 when they differ.
var same = File.ReadAllBytes(path).AsSpan().SequenceEqual(File.ReadAllBytes(target));
Console.WriteLine(same ? "the download equals the original" : "the download differs from the original");
return same ? 0 : 1;
