using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Velocity.Services;

namespace Velocity.Dialogs;

/// <summary>
/// Small in-app password prompt (a <see cref="DialogControl"/>). Enter or "Restore" confirms,
/// Escape or "Cancel" dismisses it.
/// </summary>
public sealed class PasswordPromptDialog : DialogControl
{
    /// <summary>
    /// Built in code rather than XAML, so every visual is created in the constructor.
    /// </summary>
    private readonly PasswordBox _pw;

    /// <summary>
    /// Never null; callers get an empty string when nothing was typed.
    /// </summary>
    public string Password => _pw.Password ?? string.Empty;

    public PasswordPromptDialog(string title, string message)
    {
        Background = Brushes.Transparent;

        var chrome = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF8)),
            BorderBrush = Brush("GlassLineStrongBrush", Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 16),
            MaxWidth = 440,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 8, Opacity = 0.55 }
        };
        var stack = new StackPanel();
        chrome.Child = stack;

        var titleBlock = new TextBlock
        {
            Text = title,
            Margin = new Thickness(0, 0, 0, 10),
            FontFamily = Font("FontDisplay"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Brush("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8))
        };
        stack.Children.Add(titleBlock);

        var msg = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            LineHeight = 18,
            Foreground = Brush("Txt2Brush", Color.FromRgb(0xB9, 0xC2, 0xD6)),
            Margin = new Thickness(0, 0, 0, 14)
        };
        stack.Children.Add(msg);

        _pw = new PasswordBox
        {
            FontFamily = Font("FontMono"),
            FontSize = 13,
            Padding = new Thickness(10, 8, 10, 8),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)),
            Foreground = Brush("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8)),
            CaretBrush = Brush("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8)),
            BorderBrush = Brush("GlassLineBrush", Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 16)
        };
        // Enter and Escape are marked handled here so they don't travel on to other handlers after
        // the dialog resolves.
        _pw.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) { e.Handled = true; Resolve(true); }
            else if (e.Key == Key.Escape) { e.Handled = true; Resolve(false); }
        };
        stack.Children.Add(_pw);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(MakeButton("Cancel", primary: false, () => Resolve(false)));
        actions.Children.Add(MakeButton("Restore", primary: true, () => Resolve(true)));
        stack.Children.Add(actions);

        Content = chrome;
        // Focus is set on Loaded, because before that the box is not yet in the tree. This lets
        // the user type at once.
        Loaded += (_, _) => { _pw.Focus(); Keyboard.Focus(_pw); };
    }

    /// <summary>
    /// Confirm closes with true; Cancel and Escape close with null, not false.
    /// </summary>
    private void Resolve(bool ok) => Close(ok ? true : null);

    /// <summary>
    /// The buttons are Borders styled by hand: hover swaps the background, and a click fires on
    /// left-button release.
    /// </summary>
    private Border MakeButton(string text, bool primary, Action onClick)
    {
        var label = new TextBlock
        {
            Text = text,
            FontFamily = Font("FontMono"),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = primary ? new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)) : Brush("Txt2Brush", Color.FromRgb(0xB9, 0xC2, 0xD6))
        };
        Brush idleBg, hoverBg, borderBrush;
        if (primary)
        {
            idleBg = Accent(bright: false);
            hoverBg = Accent(bright: true);
            // The primary button has no visible border (thickness 0 below), so its brush is
            // transparent.
            borderBrush = Brushes.Transparent;
        }
        else
        {
            idleBg = new SolidColorBrush(Color.FromArgb(0x0A, 0x00, 0x00, 0x00));
            hoverBg = new SolidColorBrush(Color.FromArgb(0x14, 0x00, 0x00, 0x00));
            borderBrush = Brush("GlassLineBrush", Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        }

        var btn = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Background = idleBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(primary ? 0 : 1),
            Cursor = Cursors.Hand,
            Child = label
        };
        btn.MouseEnter += (_, _) => btn.Background = hoverBg;
        btn.MouseLeave += (_, _) => btn.Background = idleBg;
        btn.MouseLeftButtonUp += (_, _) => onClick();
        return btn;
    }

    private static LinearGradientBrush Accent(bool bright)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        if (bright)
        {
            b.GradientStops.Add(new GradientStop(Color.FromRgb(0x1F, 0x9E, 0x96), 0));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(0x04, 0x81, 0x7B), 1));
        }
        else
        {
            b.GradientStops.Add(new GradientStop(Color.FromRgb(0x1F, 0x9E, 0x96), 0));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(0x04, 0x81, 0x7B), 1));
        }
        // Frozen, so one instance can be shared without change tracking.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Uses the theme resource when the app defines one. Otherwise it returns a frozen solid
    /// fallback, which also covers a null Application.Current.
    /// </summary>
    private static Brush Brush(string key, Color fallback)
    {
        if (Application.Current?.TryFindResource(key) is Brush b) return b;
        var sb = new SolidColorBrush(fallback);
        sb.Freeze();
        return sb;
    }

    private static FontFamily Font(string key)
    {
        if (Application.Current?.TryFindResource(key) is FontFamily f) return f;
        // The fallback is picked by key name: keys containing "Mono" get Consolas, and all others
        // get Segoe UI.
        return new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
    }
}
