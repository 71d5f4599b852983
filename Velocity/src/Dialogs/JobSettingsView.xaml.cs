using System.Windows;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

/// <summary>
/// The basic per-job settings surface — the archive password.
/// </summary>
public partial class JobSettingsView : DialogControl
{
    public JobSettingsViewModel ViewModel { get; }

    public JobSettingsView()
    {
        InitializeComponent();
        ViewModel = new JobSettingsViewModel();
        DataContext = ViewModel;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so it is copied to the view model before closing.
        ViewModel.Password = PwBox.Password;
        Close(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
