using System.Text.RegularExpressions;
using System.Windows;

namespace Velocity.Dialogs;

/// <summary>
/// Styled single-line text prompt (e.g. "New folder" or Rename). Shows an
/// inline validation error (e.g. malformed email address) instead of a
/// dead-end MessageBox.
/// </summary>
public partial class InputDialog : DialogControl
{
    private bool _email;

    /// <summary>The typed (trimmed) value. Read after DialogResult is true.</summary>
    public string Value => Field.Text.Trim();

    public InputDialog()
    {
        InitializeComponent();
    }

    public InputDialog(string title, string message, string okText = "OK",
                       string placeholder = "", string initial = "", bool email = false) : this()
    {
        TitleText.Text = title;
        if (string.IsNullOrEmpty(message)) MessageText.Visibility = Visibility.Collapsed;
        else MessageText.Text = message;
        OkButton.Content = okText;
        Velocity.Helpers.FormHelper.SetPlaceholder(Field, placeholder);
        Field.Text = initial;
        _email = email;
        // Selecting the text on Loaded lets the first keystroke replace the initial value.
        Loaded += (_, _) => { Field.Focus(); Field.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The empty check runs first, so a blank email field shows the empty message.
        if (string.IsNullOrWhiteSpace(Value))
        {
            ShowError("This field can't be empty.");
            return;
        }
        if (_email && !IsValidEmail(Value))
        {
            ShowError("Enter a valid email address.");
            return;
        }
        Close(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static bool IsValidEmail(string value) =>
        Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
