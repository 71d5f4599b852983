// Stand-in for the AlphaVSS package (Alphaleonis.Win32.Vss), which is not served here; VSS is a Windows service.
// It holds only the members Services/VssSnapshotProvider.cs calls. Asking for the VSS factory always fails
// with PlatformNotSupportedException, which the provider catches: it then logs VSS as unavailable and backs
// up the live files through its own pass-through session.
namespace Alphaleonis.Win32.Vss;

public enum VssSnapshotContext { Backup }

public enum VssBackupType { Full }

public sealed class VssFactoryProvider
{
    public static VssFactoryProvider Default { get; } = new();

    public IVssFactory GetVssFactory() =>
        throw new PlatformNotSupportedException("the Volume Shadow Copy Service is not available in this build");
}

public interface IVssFactory
{
    IVssBackupComponents CreateVssBackupComponents();
}

public interface IVssBackupComponents : IDisposable
{
    void InitializeForBackup(string? xml);
    void GatherWriterMetadata();
    void SetContext(VssSnapshotContext context);
    void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
    Guid StartSnapshotSet();
    Guid AddToSnapshotSet(string volumeName, Guid providerId);
    void PrepareForBackup();
    void DoSnapshotSet();
    VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
}

public sealed class VssSnapshotProperties
{
    public string SnapshotDeviceObject { get; init; } = "";
}
