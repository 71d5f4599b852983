using System.Windows;
using System.Windows.Controls;

namespace Velocity.Helpers;

/// <summary>
/// Attached-property surface for our reusable form inputs (textboxes, password fields, etc.).
/// Exposes <c>Placeholder</c>, <c>HasText</c> and <c>MonitorPassword</c>.
/// </summary>
public static class FormHelper
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder",
            typeof(string), typeof(FormHelper),
            new PropertyMetadata(string.Empty));

    public static void     SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
    public static string?  GetPlaceholder(DependencyObject element)               => (string?)element.GetValue(PlaceholderProperty);

    public static readonly DependencyProperty HasTextProperty =
        DependencyProperty.RegisterAttached("HasText",
            typeof(bool), typeof(FormHelper),
            new PropertyMetadata(false));

    public static void SetHasText(DependencyObject element, bool value) => element.SetValue(HasTextProperty, value);
    public static bool GetHasText(DependencyObject element)             => (bool)element.GetValue(HasTextProperty);

    /// <summary>
    /// Empty-state tracking for the WPF <see cref="PasswordBox"/>, which exposes no
    /// dependency property for its contents: while on, <c>HasText</c> follows whether
    /// the box holds a password.
    /// </summary>
    public static readonly DependencyProperty MonitorPasswordProperty =
        DependencyProperty.RegisterAttached("MonitorPassword",
            typeof(bool), typeof(FormHelper),
            new PropertyMetadata(false, OnMonitorPasswordChanged));

    public static void SetMonitorPassword(DependencyObject element, bool value) => element.SetValue(MonitorPasswordProperty, value);
    public static bool GetMonitorPassword(DependencyObject element)             => (bool)element.GetValue(MonitorPasswordProperty);

    private static void OnMonitorPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;
        // Unhooks first, so setting true twice never subscribes twice. Turning monitoring off
        // leaves HasText at its last value.
        pb.PasswordChanged -= OnPasswordChanged;
        if (e.NewValue is true)
        {
            pb.PasswordChanged += OnPasswordChanged;
            // Seeds HasText now, since PasswordChanged fires only on later edits.
            SetHasText(pb, pb.Password.Length > 0);
        }
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // HasText stays correct however the password changes, not only on typing.
        if (sender is PasswordBox pb) SetHasText(pb, pb.Password.Length > 0);
    }
}
