using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;

using static Velocity.Services.BundleInspector;

namespace Velocity.Dialogs;

/// <summary>
/// One row in the database picker.
/// </summary>
public sealed class DatabaseChoice : INotifyPropertyChanged
{
    public string Database { get; init; } = "";
    public string ArchiveName { get; init; } = "";
    public string FolderLabel { get; init; } = "";

    /// <summary>The archive's size on disk, when the machine still has the folder. 0 = unknown.</summary>
    public long Size { get; init; }

    /// <summary>
    /// Every database starts selected, so the default is to restore everything in the scan.
    /// </summary>
    bool _isSelected = true;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping unchanged values avoids raising PropertyChanged when Select All sets a row
            // to the state it already has.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    // Bindable text rather than logic in the template.
    public string ArchiveText => string.IsNullOrEmpty(FolderLabel)
        ? ArchiveName
        : FolderLabel + "  ·  " + ArchiveName;

    /// <summary>
    /// A size of 0 or less counts as unknown and shows nothing.
    /// </summary>
    public string SizeText => Size > 0 ? Human(Size) : "";

    static string Human(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // 1536 gives "1.5 KB". Anything under 1024 keeps its exact byte count with digit grouping.
        // TB is the largest unit.
        return i == 0 ? $"{bytes:n0} B" : $"{v:0.#} {units[i]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class RestoreDatabasePickerView : DialogControl
{
    public List<string> SelectedDatabases
    {
        get
        {
            var selected = new List<string>();
            foreach (var item in _items)
                if (item.IsSelected) selected.Add(item.Database);
            return selected;
        }
    }

    /// <summary>
    /// This rebuilds the selected list on every read.
    /// </summary>
    public bool AllSelected => SelectedDatabases.Count == _items.Count;

    readonly ObservableCollection<DatabaseChoice> _items = new();
    bool _suppressSelectAll;

    public RestoreDatabasePickerView(string folderDisplayName, FolderScan scan)
    {
        InitializeComponent();

        FolderName.Text = folderDisplayName;
        FolderName.ToolTip = folderDisplayName;

        foreach (var db in scan.Databases)
        {
            _items.Add(new DatabaseChoice
            {
                Database = db.Database,
                ArchiveName = db.ArchiveName,
                FolderLabel = db.FolderLabel,
                Size = db.ArchiveSize,
                IsSelected = true,
            });
        }

        DatabaseList.ItemsSource = _items;

        var note = $"Scanned {scan.ArchivesScanned} archive(s) in this folder.";
        // The unreadable count is mentioned only when some archives were skipped.
        if (scan.ArchivesUnreadable > 0)
            note += $" {scan.ArchivesUnreadable} could not be read and were skipped (password-protected, or made elsewhere with no manifest beside them).";
        note += " Each database is restored from the newest archive that holds it, re-checked on every run.";
        SourceNote.Text = note;

        RefreshState();
    }

    void OnSelectAll(object sender, RoutedEventArgs e)
    {
        // The flag is set while RefreshState writes IsChecked, so this handler ignores anything
        // raised by that write.
        if (_suppressSelectAll) return;
        var check = SelectAll.IsChecked == true;
        foreach (var item in _items) item.IsSelected = check;
        RefreshState();
    }

    void OnItemToggled(object sender, RoutedEventArgs e)
    {
        RefreshState();
    }

    void RefreshState()
    {
        var total = _items.Count;
        var selected = SelectedDatabases.Count;

        CountText.Text = total == 0 ? "" : $"{selected} of {total} selected";
        // Restore stays disabled while nothing is selected. OnConfirm checks the same condition
        // again.
        ConfirmButton.IsEnabled = selected > 0;

        _suppressSelectAll = true;
        // Null shows a partial selection. An empty list shows unchecked rather than partial.
        SelectAll.IsChecked = total == 0 ? false : selected == total ? true : selected == 0 ? false : null;
        _suppressSelectAll = false;
    }

    void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (SelectedDatabases.Count == 0) return;
        Close(true);
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
