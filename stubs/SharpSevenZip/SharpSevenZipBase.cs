// Stand-in for the NuGet package SharpSevenZip: the common base of its compressor and extractor.
namespace SharpSevenZip;

public abstract class SharpSevenZipBase
{
    /// What the 7-Zip program can do with the 7z format, read from its own format table (`7zz i`):
    /// listed → extract; flagged 'C' (create) → compress.
    public static LibraryFeature CurrentLibraryFeatures
    {
        get
        {
            var features = LibraryFeature.None;
            bool inFormats = false;
            SevenZipProgram.Run(new[] { "i" }, "", null, line =>
            {
                if (line.StartsWith("Formats:")) { inFormats = true; return true; }
                var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (inFormats && cols.Length >= 2 && cols[1] == "7z")
                {
                    features |= LibraryFeature.Extract7z;
                    if (cols[0].StartsWith('C')) features |= LibraryFeature.Compress7z;
                }
                else if (inFormats && line.EndsWith(':')) inFormats = false;
                return true;
            });
            return features;
        }
    }
}
