// Stand-in for the NuGet package SharpSevenZip: the enums, event arguments, entry record and exceptions of
// its public API that Velocity uses, with the same names and values.
namespace SharpSevenZip
{
    /// 7-Zip compression levels; the program is run with -mx0/1/3/5/7/9 for them.
    public enum CompressionLevel { None = 0, Fast = 1, Low = 2, Normal = 3, High = 4, Ultra = 5 }

    [Flags]
    public enum LibraryFeature { None = 0, Extract7z = 1, Compress7z = 512 }

    /// One entry of an archive, as the program lists it.
    public struct ArchiveFileInfo
    {
        public string FileName { get; set; }
        public ulong Size { get; set; }
        public bool IsDirectory { get; set; }
        public bool Encrypted { get; set; }
    }
}

namespace SharpSevenZip.EventArguments
{
    public class PercentDoneEventArgs : EventArgs
    {
        public PercentDoneEventArgs(byte percentDone) => PercentDone = percentDone;
        public byte PercentDone { get; }
    }

    public sealed class ProgressEventArgs : PercentDoneEventArgs
    {
        public ProgressEventArgs(byte percentDone) : base(percentDone) { }
    }

    public sealed class FileNameEventArgs : PercentDoneEventArgs
    {
        public FileNameEventArgs(string fileName, byte percentDone) : base(percentDone) => FileName = fileName;
        public string FileName { get; }
        /// Set by a handler to stop the compression.
        public bool Cancel { get; set; }
    }
}

namespace SharpSevenZip.Exceptions
{
    public class SharpSevenZipException : Exception
    {
        public SharpSevenZipException(string message) : base(message) { }
    }

    public class SharpSevenZipArchiveException : SharpSevenZipException
    {
        public SharpSevenZipArchiveException(string message) : base(message) { }
    }

    public class SharpSevenZipCompressionFailedException : SharpSevenZipException
    {
        public SharpSevenZipCompressionFailedException(string message) : base(message) { }
    }

    public class SharpSevenZipExtractionFailedException : SharpSevenZipException
    {
        public SharpSevenZipExtractionFailedException(string message) : base(message) { }
    }

    public class SharpSevenZipLibraryException : SharpSevenZipException
    {
        public SharpSevenZipLibraryException(string message) : base(message) { }
    }
}
