using System.Collections.ObjectModel;
using Velocity.Mvvm;
using Velocity.Services;

namespace Velocity.Models;

public class FieldDef
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public FieldType Type { get; init; }
    public string Default { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public string[] Options { get; init; } = Array.Empty<string>();
    public string Help { get; init; } = "";
    public bool Half { get; init; }
}

public class EndpointProvider
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Glyph { get; init; } = "";
    public List<FieldDef> Fields { get; init; } = new();
    public EndpointGroup Group { get; init; }
    /// <summary>
    /// Any group not listed maps to an empty label.
    /// </summary>
    public string GroupLabel => Group switch { EndpointGroup.Local => "Local", EndpointGroup.Network => "Network", EndpointGroup.Cloud => "Cloud", _ => "" };
}

public class FileNode : ObservableObject
{
    private string _name = string.Empty;
    /// <summary>
    /// Nullable so the value can hold the indeterminate third state of a WPF tri-state check box.
    /// </summary>
    private bool? _isChecked = false;
    private bool _isExpanded;
    private bool _isSelected;

    public FileNode(string name, bool isDirectory)
    {
        _name = name;
        IsFolder = isDirectory;
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    /// <summary>
    /// IsFolder is fixed at construction and has no setter, so it never raises a change.
    /// </summary>
    public bool IsFolder { get; }
    public bool? IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    /// <summary>
    /// The collection is never replaced, so bindings to it remain valid; changes are reported by
    /// ObservableCollection itself.
    /// </summary>
    public ObservableCollection<FileNode> Children { get; } = new();
}
