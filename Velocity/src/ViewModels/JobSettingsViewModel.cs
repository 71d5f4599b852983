using Velocity.Mvvm;

namespace Velocity.ViewModels;

/// <summary>Per-job settings.</summary>
public class JobSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each selected string must match one entry of its list exactly, or a bound combo box shows no
    /// selection.
    /// </summary>
    public string[] BackupModes { get; } = { "Full", "Incremental", "Differential" };
    private string _backupMode = "Full";
    public string BackupMode { get => _backupMode; set => SetProperty(ref _backupMode, value); }

    /// <summary>
    /// Each level label carries its -mx switch text. The default must equal one label verbatim.
    /// </summary>
    public string[] CompressionLevels { get; } =
        { "Store -mx=0", "Min -mx=1", "Fast -mx=3", "Normal -mx=5", "Max -mx=7", "Ultra -mx=9" };
    private string _compressionLevel = "Normal -mx=5";
    public string CompressionLevel { get => _compressionLevel; set => SetProperty(ref _compressionLevel, value); }

    public string[] ChunkSizes { get; } = { "No splitting", "100 MB", "250 MB", "500 MB", "1 GB", "2 GB", "5 GB", "10 GB" };
    private string _chunkSize = "No splitting";
    public string ChunkSize { get => _chunkSize; set => SetProperty(ref _chunkSize, value); }

    public string[] CpuThrottles { get; } = { "Idle", "Below normal", "Normal (balanced)", "Above normal", "High" };
    private string _cpuThrottle = "Normal (balanced)";
    public string CpuThrottle { get => _cpuThrottle; set => SetProperty(ref _cpuThrottle, value); }

    /// <summary>
    /// Bandwidth and retention are held as typed text. No parsing or range check happens here.
    /// </summary>
    private string _uploadBandwidth = "0";
    public string UploadBandwidth { get => _uploadBandwidth; set => SetProperty(ref _uploadBandwidth, value); }

    private string _retentionDays = "30";
    public string RetentionDays { get => _retentionDays; set => SetProperty(ref _retentionDays, value); }

    /// <summary>
    /// Unlike the other properties, Password raises no change notification.
    /// </summary>
    public string Password { get; set; } = "";

    private bool _encryptFilenames;
    public bool EncryptFilenames { get => _encryptFilenames; set => SetProperty(ref _encryptFilenames, value); }

    private bool _verifyAfter = true;
    public bool VerifyAfter { get => _verifyAfter; set => SetProperty(ref _verifyAfter, value); }
}
