using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Velocity.Mvvm;

namespace Velocity.ViewModels;

/// <summary>
/// One backup source. Any Type other than "file" counts as a folder.
/// </summary>
public class SourceEntry : ObservableObject
{
    public string Type { get; init; } = "folder";   // "file" | "folder"
    public string Path { get; init; } = "";
    public string Tag => Type == "file" ? "FILE" : "FOLDER";
    public bool IsFolder => Type != "file";

    private System.Collections.Generic.List<string> _excludes = new();

    /// <summary>Backslash paths of subfolders excluded from this source (folders only).</summary>
    public System.Collections.Generic.List<string> Excludes
    {
        get => _excludes;
        set
        {
            // A null list becomes empty, so the counts below never see null. Notifications fire
            // only when the property is assigned; changing the list in place raises nothing.
            _excludes = value ?? new();
            OnPropertyChanged(nameof(Excludes));
            OnPropertyChanged(nameof(ExcludeSummary));
            OnPropertyChanged(nameof(HasExcludes));
            OnPropertyChanged(nameof(ExcludeTooltip));
        }
    }

    public bool HasExcludes => _excludes.Count > 0;

    /// <summary>Inline hint shown under the path when this folder has exclusions.</summary>
    public string ExcludeSummary => _excludes.Count switch
    {
        0 => "",
        1 => "1 excluded",
        _ => $"{_excludes.Count} excluded"
    };

    /// <summary>Hover tooltip listing the excluded paths (empty when none → tooltip hidden).</summary>
    public string ExcludeTooltip => _excludes.Count == 0
        ? ""
        : "Excluded:\n" + string.Join("\n", _excludes);
}

/// <summary>
/// Shared picker for backup and restore sources. Either the source list or the exclude picker is
/// shown, never both.
/// </summary>
public class SourceEditorViewModel : ObservableObject
{
    // Backup vs Restore share one picker UI; these drive the header and panel visibility.
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Eyebrow { get => _eyebrow; set => SetProperty(ref _eyebrow, value); }

    private bool _restoreMode;
    public bool RestoreMode
    {
        get => _restoreMode;
        // Notifications are raised even when the value is unchanged.
        set { _restoreMode = value; OnPropertyChanged(nameof(RestoreMode)); OnPropertyChanged(nameof(BackupControlsVisibility));
              OnPropertyChanged(nameof(RestoreControlsVisibility)); OnPropertyChanged(nameof(ListPaneVisibility)); }
    }

    /// <summary>
    /// While picking, both control sets are hidden.
    /// </summary>
    public Visibility BackupControlsVisibility =>
        (!_restoreMode && !_picking) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestoreControlsVisibility =>
        (_restoreMode && !_picking) ? Visibility.Visible : Visibility.Collapsed;

    public ObservableCollection<SourceEntry> Items { get; } = new();
    private string _title = "What should this job back up?";
    private string _eyebrow = "BACKUP SOURCE";
    public string Include { get => _include; set => SetProperty(ref _include, value); }
    public string Exclude { get => _exclude; set => SetProperty(ref _exclude, value); }
    private string _include = "";
    private string _exclude = "";

    public FolderExcludePicker Picker { get; } = new();

    /// <summary>
    /// Paths are compared ignoring case.
    /// </summary>
    public bool Contains(string path) =>
        Items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    private bool _picking;
    public bool IsPicking
    {
        get => _picking;
        private set
        {
            // Four visibilities depend on _picking, so all are raised, and only on a real change.
            if (!SetProperty(ref _picking, value)) return;
            OnPropertyChanged(nameof(ListPaneVisibility));
            OnPropertyChanged(nameof(PickerPaneVisibility));
            OnPropertyChanged(nameof(BackupControlsVisibility));
            OnPropertyChanged(nameof(RestoreControlsVisibility));
        }
    }

    public Visibility ListPaneVisibility => _picking ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PickerPaneVisibility => _picking ? Visibility.Visible : Visibility.Collapsed;

    private SourceEntry? _editing;

    public void BeginPick(SourceEntry entry)
    {
        // Null entries and files are ignored, because only folders carry excludes.
        if (entry is null || !entry.IsFolder) return;
        _editing = entry;
        Picker.Load(entry.Path, entry.Excludes);
        IsPicking = true;
    }

    public void ApplyPick()
    {
        // The entry's list is replaced through its setter so its summary and flag update. Without
        // an entry in progress, Picker.Apply is not called.
        if (_editing is not null) _editing.Excludes = Picker.Apply();
        _editing = null;
        IsPicking = false;
    }

    public void CancelPick()
    {
        // The entry keeps its previous excludes, and the picker's edits are dropped.
        _editing = null;
        IsPicking = false;
    }

    /// <summary>Sum of excluded subfolders across all folder sources, for the header hint.</summary>
    public string ExcludedFoldersSummary
    {
        get
        {
            // This does not update itself. Call RefreshExcludeSummary after Items or any entry's
            // excludes change.
            int n = Items.Sum(i => i.Excludes?.Count ?? 0);
            return n == 0 ? "" : $"{n} subfolder(s) excluded across this source";
        }
    }

    public void RefreshExcludeSummary() => OnPropertyChanged(nameof(ExcludedFoldersSummary));
}
