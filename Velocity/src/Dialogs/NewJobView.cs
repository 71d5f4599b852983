using System.Windows;

namespace Velocity.Dialogs;

/// <summary>
/// "New job…" chooser: picks a direction (backup or restore) and a data kind (database or files).
/// </summary>
public partial class NewJobView : DialogControl
{
    /// <summary>
    /// Any state other than Backup checked reads as Restore.
    /// </summary>
    public Velocity.Models.JobDirection Direction
        => RbBackup.IsChecked == true
            ? Velocity.Models.JobDirection.Backup
            : Velocity.Models.JobDirection.Restore;

    /// <summary>
    /// Files is the result whenever Database is not checked.
    /// </summary>
    public Velocity.Models.DataKind Kind =>
        RbDatabase.IsChecked == true ? Velocity.Models.DataKind.Database : Velocity.Models.DataKind.Files;

    public NewJobView()
    {
        InitializeComponent();
        // Only a change of direction updates the hint; the kind does not affect it. The XAML
        // starts with the backup hint because Backup starts checked, and these handlers are
        // attached after that initial state is set.
        RbBackup.Checked += (_, _) => UpdateHint();
        RbRestore.Checked += (_, _) => UpdateHint();
    }

    private void UpdateHint()
    {
        HintText.Text = Direction == Velocity.Models.JobDirection.Backup
            ? "Next: choose the database/files to back up, then add one or more destinations."
            : "Next: connect the backup source (where archives are stored), then choose the restore target.";
    }

    private void OnContinue(object sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
