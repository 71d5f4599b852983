using System.Windows;

namespace Velocity.Dialogs;

/// <summary>
/// "Where do you want to restore to?" chooser for bundle restores.
/// When the bundle holds database backups, an extra option extracts those .bak files.
/// Choice is "database", "local", or "storage"; empty when the user cancels.
/// </summary>
public partial class RestoreTargetChooserView : DialogControl
{
    /// <summary>
    /// Stays empty when the dialog is cancelled, because only the pick handlers assign it.
    /// </summary>
    public string Choice { get; private set; } = "";

    public RestoreTargetChooserView(bool showDatabaseOption)
    {
        InitializeComponent();
        // The Database option appears only for bundles holding database backups. Local and Storage
        // then extract the .bak files, so their subtitles are reworded.
        DatabaseOption.Visibility = showDatabaseOption ? Visibility.Visible : Visibility.Collapsed;
        if (showDatabaseOption)
        {
            LocalSubtitle.Text   = "extract the bundle's database backup files (.bak) into a local folder";
            StorageSubtitle.Text = "extract the backup files and place them on FTP, Google Drive, or a saved location";
        }
    }

    private void OnPickDatabase(object sender, RoutedEventArgs e) { Choice = "database"; Close(true); }
    private void OnPickLocal(object sender, RoutedEventArgs e)    { Choice = "local";    Close(true); }
    private void OnPickStorage(object sender, RoutedEventArgs e)  { Choice = "storage";  Close(true); }
    private void OnCancel(object sender, RoutedEventArgs e)      => Close(false);
}
