using System.Windows;
using Velocity.Services;

namespace Velocity.Dialogs;

/// <summary>
/// A plain settable holder; Name and Path default to empty strings, not null.
/// </summary>
public sealed class RemoteFolderEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsFile { get; set; }
}
