using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velocity.Services;

/// <summary>
/// How Path is read depends on Type. Excludes belong to this entry only.
/// </summary>
public class SourcePathEntry
{
    public string Type { get; set; } = "folder";                    // folder | file | drive
    public string Path { get; set; } = "";                          // folder/file path, or drive root ("D:\")
    public List<string> Excludes { get; set; } = new List<string>(); // per-entry exclude patterns
}
