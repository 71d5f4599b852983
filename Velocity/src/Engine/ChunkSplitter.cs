using System;
using System.Collections.Generic;
using System.IO;

namespace Velocity.Engine;

public static class ChunkSplitter
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// The sequence is one-based and zero-padded to three digits: 0 gives ".001" and 9 gives
    /// ".010".
    /// </summary>
    public static string SuffixFor(int seqZeroBased) => "." + (seqZeroBased + 1).ToString("D3");

    /// <summary>
    /// Any three-digit extension counts as a part, including ".000".
    /// </summary>
    public static bool IsPartPath(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        if (ext.Length != 4 || ext[0] != '.') return false;
        for (int i = 1; i < 4; i++) if (!char.IsDigit(ext[i])) return false;
        return true;
    }

    /// <summary>
    /// Writes numbered parts beside the archive, then deletes it. An empty file still yields one
    /// empty ".001" part.
    /// </summary>
    public static IReadOnlyList<string> Split(string singleArchivePath, long chunkBytes)
    {
        if (string.IsNullOrWhiteSpace(singleArchivePath)) throw new ArgumentNullException(nameof(singleArchivePath));
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes), "Chunk size must be positive.");

        var parts = new List<string>();
        var buf = new byte[BufferSize];

        using (var src = new FileStream(singleArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            long remaining = src.Length;
            int seq = 0;

            do
            {
                var partPath = singleArchivePath + SuffixFor(seq);
                // For example, 25 MB split into 10 MB chunks gives parts of 10, 10 and 5 MB.
                long targetForThisPart = Math.Min(chunkBytes, remaining);

                using (var dest = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long written = 0;
                    while (written < targetForThisPart)
                    {
                        int want = (int)Math.Min(BufferSize, targetForThisPart - written);
                        int read = src.Read(buf, 0, want);
                        // Stops early if the source is shorter than its reported length.
                        if (read <= 0) break;
                        dest.Write(buf, 0, read);
                        written += read;
                    }
                }

                parts.Add(partPath);
                remaining -= targetForThisPart;
                seq++;
            }
            while (remaining > 0);
        }

        // If the delete fails, the original stays next to its parts.
        try { File.Delete(singleArchivePath); } catch { }

        return parts;
    }

    public static IReadOnlyList<string> PartsFor(string anyPartPath)
    {
        if (string.IsNullOrWhiteSpace(anyPartPath)) return Array.Empty<string>();
        // Strips the four-character ".NNN" suffix to get the base path.
        var basePath = IsPartPath(anyPartPath) ? anyPartPath[..^4] : anyPartPath;

        if (!IsPartPath(anyPartPath))
        {
            return File.Exists(basePath) ? new[] { basePath } : Array.Empty<string>();
        }

        var found = new List<string>();
        // Stops at the first gap, so parts after a missing one are not returned.
        for (int seq = 0; ; seq++)
        {
            var candidate = basePath + SuffixFor(seq);
            if (!File.Exists(candidate)) break;
            found.Add(candidate);
        }
        return found;
    }
}
