using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Velocity.Dialogs;

/// <summary>
/// Borderless replacement for MessageBox.Show with the same overloads and result type. The caller
/// gets a MessageBoxResult and never sees the window.
/// </summary>
public sealed class ThemedMessageBox : Window
{
    public static MessageBoxResult Show(string messageBoxText)
        => Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption)
        => Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        => Show(messageBoxText, caption, button, MessageBoxImage.None);

    public static MessageBoxResult Show(string messageBoxText, string caption,
                                        MessageBoxButton button, MessageBoxImage icon)
    {
        var app = Application.Current;
        // Off the UI thread, the box is built and shown through the application dispatcher, so it
        // always lives on the UI thread. The calling thread blocks until the box closes. With no
        // Application, the box is shown on the calling thread.
        if (app is not null && !app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() => ShowCore(messageBoxText, caption, button, icon));
        return ShowCore(messageBoxText, caption, button, icon);
    }

    private static MessageBoxResult ShowCore(string text, string caption,
                                             MessageBoxButton button, MessageBoxImage icon)
    {
        // Null text or caption becomes empty. An empty or blank caption drops the title text from
        // the header.
        var box = new ThemedMessageBox(text ?? "", caption ?? "", button, icon);
        var owner = ActiveOwner();
        // WPF rejects a window as its own owner. Without an owner, the box centres on the screen
        // instead of on the app.
        if (owner is not null && !ReferenceEquals(owner, box))
        {
            box.Owner                = owner;
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // If the window closes without a button or key (Alt+F4), _result keeps the Escape answer
        // set in the constructor, e.g. No for YesNo.
        box.ShowDialog();
        return box._result;
    }

    private static Window? ActiveOwner()
    {
        var app = Application.Current;
        if (app is null) return null;
        // Preference is the active window, then any visible one, then MainWindow. Unloaded windows
        // are skipped because WPF refuses an owner that has never been shown.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsLoaded)
            ?? app.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && w.IsLoaded)
            ?? (app.MainWindow is { IsLoaded: true } main ? main : null);
    }

    // -------------------------------------------------------------------
    private MessageBoxResult _result;
    private readonly MessageBoxResult _escapeResult;
    private readonly MessageBoxResult _enterResult;

    private ThemedMessageBox(string text, string caption,
                             MessageBoxButton button, MessageBoxImage icon)
    {
        // AllowsTransparency requires WindowStyle.None. Together with the transparent background,
        // only the rounded panel and its shadow are painted.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        _result       = EscapeResultFor(button);
        // Enter gives the result of the primary button, which is always placed rightmost.
        _enterResult  = DefaultResultFor(button);
        _escapeResult = EscapeResultFor(button);

        // --- the panel -----------------------------------------------------
        var panel = new Border
        {
            CornerRadius    = new CornerRadius(14),
            Background      = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF8)),
            BorderBrush     = Brush("GlassLineStrongBrush", Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(20, 18, 20, 16),
            MaxWidth        = 460,
            Margin          = new Thickness(24),   // keeps the shadow off the window edges
            Effect          = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 28, ShadowDepth = 8, Opacity = 0.55
            }
        };
        var stack = new StackPanel();
        panel.Child = stack;

        // --- header: glyph + title ----------------------------------------
        var header = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var glyph = MakeGlyph(icon);
        if (glyph is not null) header.Children.Add(glyph);
        if (!string.IsNullOrWhiteSpace(caption))
        {
            header.Children.Add(new TextBlock
            {
                Text = caption,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = Font("FontDisplay"),
                FontWeight = FontWeights.SemiBold,
                FontSize   = 15,
                Foreground = Brush("TxtBrush", Color.FromRgb(0x0F, 0x17, 0x2A))
            });
        }
        // The header is added only when it holds a glyph or a caption, so a bare message has no
        // empty 10px gap above it.
        if (header.Children.Count > 0) stack.Children.Add(header);

        // --- body text -----------------------------------------------------
        stack.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            LineHeight = 18,
            Foreground = Brush("Txt2Brush", Color.FromRgb(0x33, 0x41, 0x55)),
            Margin = new Thickness(0, 0, 0, 16),
            MaxWidth = 420
        });

        // --- buttons, right-aligned with the primary one last --------------
        var btnRow = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Each button's result is captured per iteration, so every click resolves to its own
        // result.
        foreach (var (label, primary, result) in ButtonsFor(button))
            btnRow.Children.Add(MakeButton(label, primary, () => Resolve(result)));
        stack.Children.Add(btnRow);

        Content = panel;

        // The custom buttons never take focus, so Enter and Escape are handled at window level.
        // Other keys do nothing.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Resolve(_escapeResult);
            else if (e.Key == Key.Enter) Resolve(_enterResult);
        };
    }

    private void Resolve(MessageBoxResult result)
    {
        // The result must be set before Close, because ShowCore reads it as soon as ShowDialog
        // returns.
        _result = result;
        Close();
    }

    // -------------------------------------------------------------------
    private static IEnumerable<(string label, bool primary, MessageBoxResult result)> ButtonsFor(
        MessageBoxButton button) => button switch
    {
        MessageBoxButton.YesNo => new[]
        {
            ("No", false, MessageBoxResult.No),
            ("Yes", true, MessageBoxResult.Yes)
        },
        MessageBoxButton.YesNoCancel => new[]
        {
            ("Cancel", false, MessageBoxResult.Cancel),
            ("No", false, MessageBoxResult.No),
            ("Yes", true, MessageBoxResult.Yes)
        },
        MessageBoxButton.OKCancel => new[]
        {
            ("Cancel", false, MessageBoxResult.Cancel),
            ("OK", true, MessageBoxResult.OK)
        },
        _ => new[] { ("OK", true, MessageBoxResult.OK) }
    };

    /// <summary>
    /// Must stay in step with ButtonsFor: this is the result of the primary button for each set.
    /// </summary>
    private static MessageBoxResult DefaultResultFor(MessageBoxButton button) => button switch
    {
        MessageBoxButton.YesNo       => MessageBoxResult.Yes,
        MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
        _                            => MessageBoxResult.OK,
    };

    /// <summary>
    /// An OK-only box has no cancel, so Escape still answers OK. YesNo has no Cancel, so Escape
    /// answers No.
    /// </summary>
    private static MessageBoxResult EscapeResultFor(MessageBoxButton button) => button switch
    {
        MessageBoxButton.OK          => MessageBoxResult.OK,
        MessageBoxButton.OKCancel    => MessageBoxResult.Cancel,
        MessageBoxButton.YesNo       => MessageBoxResult.No,
        MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        _                            => MessageBoxResult.OK,
    };

    /// <summary>Small rounded badge carrying the icon — red for <c>Error</c>,
    /// amber for <c>Warning</c>, teal for <c>Question</c> and <c>Information</c>;
    /// no badge for <c>None</c>.</summary>
    private static Border? MakeGlyph(MessageBoxImage icon)
    {
        var spec = icon switch
        {
            MessageBoxImage.Error       => ("!", Color.FromRgb(0xE0, 0x5A, 0x5A)),
            MessageBoxImage.Warning     => ("!", Color.FromRgb(0xFF, 0xB0, 0x20)),
            MessageBoxImage.Question    => ("?", Color.FromRgb(0x1F, 0x9E, 0x96)),
            MessageBoxImage.Information => ("i", Color.FromRgb(0x1F, 0x9E, 0x96)),
            _                           => ((string?)null, default(Color))
        };
        // A null symbol means None or an unknown image, and the header then has no badge.
        if (spec.Item1 is null) return null;

        return new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(0x22, spec.Item2.R, spec.Item2.G, spec.Item2.B)),
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = spec.Item1,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = new SolidColorBrush(spec.Item2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// A Border stands in for a Button. It fires on left-button release and has no focus or
    /// keyboard handling of its own.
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
            Foreground = primary
                ? new SolidColorBrush(Colors.White)
                : Brush("Txt2Brush", Color.FromRgb(0x33, 0x41, 0x55))
        };

        Brush idleBg, hoverBg;
        Brush borderBrush;
        if (primary)
        {
            // The primary button uses the same gradient idle and hovered, so it does not change on
            // hover.
            idleBg = Accent();
            hoverBg = Accent();
            borderBrush = System.Windows.Media.Brushes.Transparent;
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

        btn.MouseEnter     += (_, _) => btn.Background = hoverBg;
        btn.MouseLeave     += (_, _) => btn.Background = idleBg;
        btn.MouseLeftButtonUp += (_, _) => onClick();
        return btn;
    }

    /// <summary>Diagonal teal gradient for the primary button.</summary>
    private static LinearGradientBrush Accent()
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x1F, 0x9E, 0x96), 0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x04, 0x81, 0x7B), 1));
        // Frozen brushes are immutable and can be shared without change tracking.
        b.Freeze();
        return b;
    }

    // -------------------------------------------------------------------
    // Resource lookups keep the dialog usable even if the merged skin file
    // is somehow missing — fallback colours keep it legible.

    private static Brush Brush(string key, Color fallback)
    {
        // A missing key, or no running Application, falls through to the frozen fallback colour.
        var found = System.Windows.Application.Current?.TryFindResource(key) as Brush;
        if (found is not null) return found;
        var brush = new SolidColorBrush(fallback);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The fallback depends on the key name: "FontMono" falls back to Consolas and "FontDisplay" to
    /// Segoe UI.
    /// </summary>
    private static FontFamily Font(string key)
        => System.Windows.Application.Current?.TryFindResource(key) as FontFamily
        ?? new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
}
