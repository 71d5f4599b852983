using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

/// <summary>
/// The code-behind is deliberately thin: it opens the native folder/file
/// pickers and then hands every decision back to the view model.
/// </summary>
public partial class SourceEditorView : DialogControl
{
    /// <summary>
    /// Created with the view, so the dialog's owner can read the result through this property after
    /// it closes.
    /// </summary>
    public SourceEditorViewModel ViewModel { get; } = new();

    private string _savedTitle = "";
    private string _savedEyebrow = "";

    public SourceEditorView()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    private void OnAddFolders(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Add folders",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed picker (false or null) adds
        // nothing.
        if (dialog.ShowDialog() != true) return;

        foreach (var path in dialog.FolderNames)
        {
            // Paths already in the list are skipped, so picking the same folder twice leaves one
            // entry.
            if (ViewModel.Contains(path)) continue;
            ViewModel.Items.Add(new SourceEntry { Type = "folder", Path = path });
        }
        ViewModel.RefreshExcludeSummary();
    }

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add files",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;

        foreach (var path in dialog.FileNames)
        {
            if (ViewModel.Contains(path)) continue;
            ViewModel.Items.Add(new SourceEntry { Type = "file", Path = path });
        }
    }

    /// <summary>
    /// One zip, not several files: a restore has to know which archive to
    /// extract, so this dialog offers exactly one candidate. A second click
    /// replaces the first rather than piling up.
    /// </summary>
    private void OnChooseZip(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the backup archive to restore",
            Filter = "Backup archive (*.zip)|*.zip|All files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;

        // Clearing first keeps exactly one archive in the list, whatever it held before.
        ViewModel.Items.Clear();
        ViewModel.Items.Add(new SourceEntry { Type = "file", Path = dialog.FileName });
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SourceEntry entry })
        {
            ViewModel.Items.Remove(entry);
        }
        // Runs whether or not a row was removed, so the summary always matches the current list.
        ViewModel.RefreshExcludeSummary();
    }

    /// <summary>
    /// Entering exclusion mode saves the current header and swaps in the
    /// exclusion header before the pick begins.
    /// </summary>
    private void OnEditExcludes(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SourceEntry entry }) return;

        // The header is saved before it is swapped, so RestoreHeader can put it back once the pick
        // ends.
        _savedTitle = ViewModel.Title;
        _savedEyebrow = ViewModel.Eyebrow;
        ViewModel.Eyebrow = "EXCLUDE SUBFOLDERS";
        ViewModel.Title = "What should be left out?";
        ViewModel.BeginPick(entry);
    }

    private void OnApplyExcludes(object sender, RoutedEventArgs e)
    {
        // The pick is applied before the summary refresh so that the summary counts the new
        // exclusions.
        ViewModel.ApplyPick();
        ViewModel.RefreshExcludeSummary();
        RestoreHeader();
    }

    private void OnCancelExcludes(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelPick();
        RestoreHeader();
    }

    private void RestoreHeader()
    {
        // An empty saved value leaves the header as it is, for example when no exclusion edit was
        // started.
        if (_savedTitle.Length > 0) ViewModel.Title = _savedTitle;
        if (_savedEyebrow.Length > 0) ViewModel.Eyebrow = _savedEyebrow;
    }

    // Cancel while picking merely backs out of the pick; only a real exit hands
    // the value back to the caller.
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // While picking, Cancel ends only the pick and keeps the dialog open.
        if (ViewModel.IsPicking)
        {
            OnCancelExcludes(sender, e);
            return;
        }
        Close(false);
    }

    private void OnSave(object sender, RoutedEventArgs e) => Close(true);
}
