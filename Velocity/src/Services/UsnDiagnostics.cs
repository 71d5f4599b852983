using static Velocity.Services.UsnJournal;

namespace Velocity.Services;

/// <summary>
/// <c>--usn-test [probe]</c>: checks that the change journal of the probe folder's volume (default: the
/// current folder) can be read and records a change made there. Writes its findings to the console.
/// Exit code 0 = journal usable, 1 = it did not record the probe change, 2 = no usable journal.
/// </summary>
public static class UsnDiagnostics
{
    public static int Run(string probe)
    {
        var folder = Path.GetFullPath(string.IsNullOrWhiteSpace(probe) ? Environment.CurrentDirectory : probe.Trim());
        if (File.Exists(folder)) folder = Path.GetDirectoryName(folder)!;
        Console.WriteLine($"USN journal test for {folder}");
        try { Console.WriteLine($"  volume: {VolumeGuidPath(folder)}"); }
        catch (Exception ex)
        {
            Console.WriteLine($"  volume: not resolved ({ex.Message}); incremental runs walk the folders.");
            return 2;
        }

        var info = Query(folder);
        if (!info.Available)
        {
            Console.WriteLine($"  journal: unavailable ({info.Error}); incremental runs walk the folders.");
            return 2;
        }
        Console.WriteLine($"  journal: id {info.JournalId:X}, USN {info.FirstUsn} … {info.NextUsn}");

        // Make a change and look for it in the journal from the checkpoint just taken.
        var file = Path.Combine(folder, ".velocity_usn_probe_" + Guid.NewGuid().ToString("n") + ".tmp");
        try
        {
            File.WriteAllText(file, "usn probe");
            File.Delete(file);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  probe file: can't be written here ({ex.Message}); try a folder you can write to.");
            return 1;
        }
        var read = ReadChanges(folder, info.JournalId, info.NextUsn);
        if (read.Status != UsnStatus.OK)
        {
            Console.WriteLine($"  read: {read.Status} {read.Error}");
            return 2;
        }
        var seen = read.Changes.Where(c => string.Equals(c.FullPath, file, StringComparison.OrdinalIgnoreCase)).ToList();
        Console.WriteLine($"  read: {read.Changes.Count} record(s) up to USN {read.NextUsn}; probe file seen {seen.Count} time(s), deleted: {seen.Any(c => c.Deleted)}");
        if (seen.Count == 0 || !seen.Any(c => c.Deleted))
        {
            Console.WriteLine("  result: the journal did not record the probe change; incremental runs walk the folders.");
            return 1;
        }
        Console.WriteLine("  result: OK, incremental runs read changes from the journal.");
        return 0;
    }
}
