using System.Windows;
using System.Windows.Controls;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

/// <summary>
/// Database and Files inside one dialog.
///
/// The code-behind stays thin: it owns the chrome's buttons and hands the
/// password box's value to the view model, which makes every decision.
/// </summary>
public partial class SourcePickerView : DialogControl
{
    public SourcePickerViewModel ViewModel { get; }

    public SourcePickerView()
    {
        InitializeComponent();
        ViewModel = new SourcePickerViewModel();
        DataContext = ViewModel;
    }

    /// <summary>
    /// Lock the dialog to one backup type and hide the other tab.
    ///
    /// Hidden, not disabled; hit-testing is turned off on both tabs so the
    /// mode can no longer be switched.
    /// </summary>
    public void LockMode(bool databaseMode)
    {
        // Both flags are set, so exactly one mode is on.
        ViewModel.IsDatabaseMode = databaseMode;
        ViewModel.IsFilesMode = !databaseMode;
        DbModeTab.Visibility = databaseMode ? Visibility.Visible : Visibility.Collapsed;
        FilesModeTab.Visibility = databaseMode ? Visibility.Collapsed : Visibility.Visible;
        // Both tabs ignore clicks, including the visible one, so the locked mode cannot be
        // switched.
        DbModeTab.IsHitTestVisible = false;
        FilesModeTab.IsHitTestVisible = false;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // The current PasswordBox text is copied first because Validate reads the view model, not
        // the box.
        ViewModel.Password = PwBox.Password;
        // A failed validation keeps the dialog open.
        if (!ViewModel.Validate()) return;
        Close(true);
    }

    // "Test connection" must not close the dialog.
    private void OnTest(object sender, RoutedEventArgs e)
    {
        ViewModel.Password = PwBox.Password;
        // A command that cannot run is skipped without any error.
        if (ViewModel.TestConnectionCommand.CanExecute(null))
        {
            ViewModel.TestConnectionCommand.Execute(null);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Fills the PasswordBox and the view model with the same value; a
    /// PasswordBox exposes no bindable value.
    /// </summary>
    public void PrefillPassword(string password)
    {
        // Null becomes an empty string in both places.
        PwBox.Password = password ?? "";
        ViewModel.Password = password ?? "";
    }
}
