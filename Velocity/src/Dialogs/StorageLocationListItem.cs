namespace Velocity.Dialogs;

/// <summary>
/// A storage location as the UI reads it - the row plus a single-line summary
/// so the list reads as one sentence.
/// </summary>
public sealed class StorageLocationListItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string ProviderId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string.
    /// </summary>
    public string ConfigJson { get; set; } = "{}";
    /// <summary>
    /// New rows start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Summary { get; set; } = "";
}
