using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Velocity.Services;

/// <summary>
/// Reads the NTFS change journal (USN journal) of the volume a path lives on: which files and folders
/// changed since a checkpoint. Windows only and needs administrator rights; elsewhere, or on a volume
/// without a journal, it reports the journal unavailable and <see cref="Velocity.Engine.UsnAcceleratedSource"/>
/// walks the folders instead.
/// </summary>
public static class UsnJournal
{
    public enum UsnStatus { OK, JournalChanged, Unavailable }

    /// <summary>One journal record: a file or folder that changed, by its path at read time.</summary>
    public sealed class UsnChange
    {
        public string FullPath { get; init; } = "";
        public bool IsDirectory { get; init; }
        public bool Deleted { get; init; }
        /// <summary>The record's USN_REASON_* bits.</summary>
        public uint Reason { get; init; }
    }

    public sealed class JournalInfo
    {
        public bool Available { get; init; }
        public long JournalId { get; init; }
        /// <summary>The USN the next change will get: the checkpoint to read from next time.</summary>
        public long NextUsn { get; init; }
        /// <summary>The oldest USN the journal still holds.</summary>
        public long FirstUsn { get; init; }
        public string Error { get; init; } = "";
    }

    public sealed class ReadResult
    {
        public UsnStatus Status { get; init; }
        public string Error { get; init; } = "";
        public List<UsnChange> Changes { get; init; } = new();
        public long JournalId { get; init; }
        public long NextUsn { get; init; }
    }

    private const uint FsctlQueryUsnJournal = 0x000900F4, FsctlReadUsnJournal = 0x000900BB;
    private const int ErrorJournalDeleteInProgress = 1178, ErrorJournalNotActive = 1179, ErrorJournalEntryDeleted = 1181;
    private const uint ReasonFileDelete = 0x00000200, AttributeDirectory = 0x10;

    /// <summary>The volume's GUID path ("\\?\Volume{…}\"), the same for every path on that volume. Throws when it can't be resolved.</summary>
    public static string VolumeGuidPath(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The NTFS change journal exists on Windows only.");
        var mount = new StringBuilder(1024);
        if (!GetVolumePathNameW(Path.GetFullPath(path), mount, (uint)mount.Capacity)) throw new Win32Exception();
        var name = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPointW(mount.ToString(), name, (uint)name.Capacity)) throw new Win32Exception();
        return name.ToString();
    }

    /// <summary>The journal's id and next USN for the volume of <paramref name="path"/>; Available = false when there is none.</summary>
    public static JournalInfo Query(string path)
    {
        try
        {
            using var vol = OpenVolume(path);
            return QueryHandle(vol);
        }
        catch (Exception ex) { return new JournalInfo { Available = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Every record from <paramref name="fromUsn"/> up to the journal's next USN at the time of the call, which
    /// becomes <see cref="ReadResult.NextUsn"/>. JournalChanged when the journal was recreated or no longer
    /// holds <paramref name="fromUsn"/>; Unavailable when it can't be read or a record can't be placed.
    /// </summary>
    public static ReadResult ReadChanges(string path, long journalId, long fromUsn)
    {
        try
        {
            using var vol = OpenVolume(path);
            var info = QueryHandle(vol);
            if (!info.Available) return new ReadResult { Status = UsnStatus.Unavailable, Error = info.Error };
            if (info.JournalId != journalId || fromUsn < info.FirstUsn)
                return new ReadResult { Status = UsnStatus.JournalChanged, JournalId = info.JournalId, NextUsn = info.NextUsn };

            var changes = new List<UsnChange>();
            var folders = new Dictionary<ulong, string?>();
            var input = new byte[40];
            var buf = new byte[64 * 1024];
            long usn = fromUsn, stop = info.NextUsn;
            while (usn < stop)
            {
                // READ_USN_JOURNAL_DATA_V0: StartUsn, ReasonMask, ReturnOnlyOnClose, Timeout, BytesToWaitFor, UsnJournalID.
                Array.Clear(input);
                BinaryPrimitives.WriteInt64LittleEndian(input.AsSpan(0), usn);
                BinaryPrimitives.WriteUInt32LittleEndian(input.AsSpan(8), 0xFFFFFFFF);
                BinaryPrimitives.WriteInt64LittleEndian(input.AsSpan(32), journalId);
                if (!DeviceIoControl(vol, FsctlReadUsnJournal, input, input.Length, buf, buf.Length, out var got, IntPtr.Zero))
                {
                    var err = Marshal.GetLastWin32Error();
                    return err == ErrorJournalEntryDeleted
                        ? new ReadResult { Status = UsnStatus.JournalChanged, JournalId = info.JournalId, NextUsn = info.NextUsn }
                        : new ReadResult { Status = UsnStatus.Unavailable, Error = new Win32Exception(err).Message };
                }
                if (got <= 8) break;
                var next = BinaryPrimitives.ReadInt64LittleEndian(buf);
                // USN_RECORD_V2 records follow the next USN.
                for (int off = 8; off < got;)
                {
                    var rec = buf.AsSpan(off);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(rec);
                    var major = BinaryPrimitives.ReadUInt16LittleEndian(rec[4..]);
                    if (major != 2 || length < 60) return new ReadResult { Status = UsnStatus.Unavailable, Error = $"USN record version {major} is not read" };
                    if (BinaryPrimitives.ReadInt64LittleEndian(rec[24..]) >= stop) { next = stop; break; }
                    var parent = BinaryPrimitives.ReadUInt64LittleEndian(rec[16..]);
                    var reason = BinaryPrimitives.ReadUInt32LittleEndian(rec[40..]);
                    var attributes = BinaryPrimitives.ReadUInt32LittleEndian(rec[52..]);
                    var name = Encoding.Unicode.GetString(rec.Slice(BinaryPrimitives.ReadUInt16LittleEndian(rec[58..]), BinaryPrimitives.ReadUInt16LittleEndian(rec[56..])));
                    if (!folders.TryGetValue(parent, out var folder)) folders[parent] = folder = FolderPath(vol, parent);
                    // A folder gone since the record can't place the change: the caller walks instead.
                    if (folder == null) return new ReadResult { Status = UsnStatus.Unavailable, Error = $"the folder of a changed item ({name}) no longer exists" };
                    changes.Add(new UsnChange
                    {
                        FullPath = Path.Combine(folder, name),
                        IsDirectory = (attributes & AttributeDirectory) != 0,
                        Deleted = (reason & ReasonFileDelete) != 0,
                        Reason = reason,
                    });
                    off += length;
                }
                if (next <= usn) break;
                usn = next;
            }
            return new ReadResult { Status = UsnStatus.OK, Changes = changes, JournalId = info.JournalId, NextUsn = stop };
        }
        catch (Exception ex) { return new ReadResult { Status = UsnStatus.Unavailable, Error = ex.Message }; }
    }

    private static SafeFileHandle OpenVolume(string path)
    {
        // "\\?\Volume{…}\" without its trailing backslash opens the volume itself.
        var h = CreateFileW(VolumeGuidPath(path).TrimEnd('\\'), 0x80000000 /* GENERIC_READ */, 3 /* share read+write */,
                            IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
        if (h.IsInvalid) throw new Win32Exception();
        return h;
    }

    private static JournalInfo QueryHandle(SafeFileHandle vol)
    {
        // USN_JOURNAL_DATA_V0: UsnJournalID, FirstUsn, NextUsn, LowestValidUsn, MaxUsn, MaximumSize, AllocationDelta.
        var data = new byte[56];
        if (!DeviceIoControl(vol, FsctlQueryUsnJournal, null, 0, data, data.Length, out _, IntPtr.Zero))
        {
            var err = Marshal.GetLastWin32Error();
            var why = err is ErrorJournalNotActive or ErrorJournalDeleteInProgress ? "the volume has no active change journal" : new Win32Exception(err).Message;
            return new JournalInfo { Available = false, Error = why };
        }
        return new JournalInfo
        {
            Available = true,
            JournalId = BinaryPrimitives.ReadInt64LittleEndian(data),
            FirstUsn = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(8)),
            NextUsn = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(16)),
        };
    }

    /// <summary>The folder's path now, from its file reference number; null when it no longer exists.</summary>
    private static string? FolderPath(SafeFileHandle vol, ulong frn)
    {
        var id = new FileIdDescriptor { Size = 24, Type = 0, FileId = (long)frn };
        using var h = OpenFileById(vol, ref id, 0x80 /* FILE_READ_ATTRIBUTES */, 7, IntPtr.Zero, 0x02000000 /* FILE_FLAG_BACKUP_SEMANTICS */);
        if (h.IsInvalid) return null;
        var sb = new StringBuilder(1024);
        var n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
        if (n == 0 || n >= sb.Capacity) return null;
        var p = sb.ToString();
        return p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + p[8..]
             : p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FileIdDescriptor
    {
        [FieldOffset(0)] public int Size;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public long FileId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volumeName, uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle volumeHint, ref FileIdDescriptor id, uint access, uint share, IntPtr security, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length, uint flags);
}
