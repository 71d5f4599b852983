using System.Windows;
using System.Windows.Input;
using Velocity.Dialogs;
using Velocity.Services;

namespace Velocity;

/// <summary>Unlock prompt shown at start-up when an app lock is set. The password is checked through
/// <see cref="AppLock"/>; if it has been forgotten, "Reset" removes the lock (the admin approval is asked at
/// that point only) and lets the user in, after which they set a new one.</summary>
public partial class AppLockWindow : Window
{
    public AppLockWindow()
    {
        InitializeComponent();
        // Focus is set once the window has loaded, so the password can be typed straight away.
        Loaded += (_, __) => PwUnlock.Focus();
    }

    private void OnUnlock(object sender, RoutedEventArgs e) => TryUnlock();

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { TryUnlock(); e.Handled = true; }
    }

    private void TryUnlock()
    {
        if (AppLock.Verify(PwUnlock.Password))
        {
            // Setting DialogResult closes the modal prompt and becomes ShowDialog's return value.
            DialogResult = true;      // close the gate; start-up continues to open the app
            return;
        }

        TxtError.Visibility = Visibility.Visible;
        // After a failed attempt the prompt stays open, shows the error and starts the next try
        // from an empty box.
        PwUnlock.Clear();
        PwUnlock.Focus();
    }

    private void OnForgot(object sender, MouseButtonEventArgs e)
    {
        // Anything but OK, including closing the box, leaves the lock untouched.
        if (ThemedMessageBox.Show(
                "Resetting removes the app lock and requires Windows administrator approval. No password is ever shown — you'll simply set a new one afterwards.\n\nContinue?",
                "Reset app lock", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        if (AppLock.RequestReset())
        {
            ThemedMessageBox.Show("The app lock has been reset. Velocity will open now — set a new password under Settings → Security.",
                "Velocity", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;       // resolve the gate and open Velocity WITHOUT opening another lock window
        }
        else
        {
            // The prompt stays open, so the password can still be entered.
            ThemedMessageBox.Show("The reset wasn't completed. Administrator approval is required to remove the app lock.",
                "Velocity", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// PassAppLock then returns false, and start-up shuts down with exit code 0.
    /// </summary>
    private void OnExit(object sender, MouseButtonEventArgs e) => DialogResult = false;   // gate refused: exit quietly
}
