using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Velocity.Dialogs;

/// <summary>
/// In-window picker for a job's <c>RunAfterJobId</c> — "None" or one of the other backup jobs on
/// the current target. Built entirely in code behind.
/// </summary>
public sealed class RunAfterPickerView : DialogControl
{
    /// <summary>The chosen job id, or <c>null</c> for "None". Only meaningful once the dialog
    /// has been shown and closed/accepted.</summary>
    public long? SelectedJobId { get; private set; }

    /// <summary>
    /// The pending selection follows row clicks; SelectedJobId is updated only by Set.
    /// </summary>
    private long? _selected;
    /// <summary>
    /// One entry per row; a null id is the "None" row.
    /// </summary>
    private readonly List<(long? Id, Border Row)> _rows = new();

    public RunAfterPickerView(IReadOnlyList<(long Id, string Name)> candidates, long? current)
    {
        _selected = current;
        // Starts at the current value, so after Cancel the caller still reads the job's existing
        // setting.
        SelectedJobId = current;
        Background = System.Windows.Media.Brushes.Transparent;

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF8)),
            BorderBrush = Brush("GlassLineStrongBrush", Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 16),
            Width = 430,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 28, ShadowDepth = 8, Opacity = 0.55
            }
        };

        var outer = new StackPanel();
        card.Child = outer;

        // Title / subtitle.
        outer.Children.Add(new TextBlock
        {
            Text = "Run after another job",
            Margin = new Thickness(0, 0, 0, 4),
            FontFamily = Font("FontDisplay"), FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = Brush("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8))
        });
        outer.Children.Add(new TextBlock
        {
            Text = "This job will run automatically when the selected job finishes successfully — and won't run on its own schedule.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 14),
            Foreground = Brush("Txt2Brush", Color.FromRgb(0xB9, 0xC2, 0xD6))
        });

        // Candidate list, preceded by the always-available "None" option.
        var list = new StackPanel();
        // "None" is always first and carries a null id, so the link can always be cleared.
        list.Children.Add(BuildRow(null, "None  ·  use a time schedule instead"));
        // With no candidates a note replaces the rows, but "None" stays selectable.
        if (candidates.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "No other backup jobs are available to run after.",
                FontFamily = Font("FontMono"), FontSize = 10.5,
                Margin = new Thickness(2, 8, 0, 2),
                Foreground = Brush("Txt3Brush", Color.FromRgb(0x8A, 0x93, 0xA8))
            });
        }
        else
        {
            foreach (var (id, name) in candidates)
                list.Children.Add(BuildRow(id, string.IsNullOrWhiteSpace(name) ? $"Job {id}" : name));
        }

        // Lists taller than 260 px scroll instead of growing the card.
        var scroll = new ScrollViewer
        {
            Content = list, MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 14)
        };
        outer.Children.Add(scroll);

        // Button bar: Cancel + Set.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Cancel leaves SelectedJobId as it was.
        bar.Children.Add(MakeButton("Cancel", primary: false, () => Close(null)));
        // The pending selection is copied out only here, just before closing.
        bar.Children.Add(MakeButton("Set", primary: true, () => { SelectedJobId = _selected; Close(true); }));
        outer.Children.Add(bar);

        Content = card;
        // Runs after every row exists, so the current job's row starts highlighted. If current is
        // not among the candidates, no row is highlighted, yet Set still returns it.
        Restyle();
    }

    private Border BuildRow(long? id, string label)
    {
        var text = new TextBlock
        {
            Text = label, FontFamily = Font("FontMono"), FontSize = 12,
            Foreground = Brush("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 9, 11, 9),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            Child = text
        };
        // A click only changes the pending selection and repaints; nothing is committed.
        row.MouseLeftButtonUp += (_, _) => { _selected = id; Restyle(); };
        _rows.Add((id, row));
        return row;
    }

    private void Restyle()
    {
        foreach (var (id, row) in _rows)
        {
            // A nullable comparison, so a null selection matches the "None" row.
            if (id == _selected)
            {
                row.Background = new SolidColorBrush(Color.FromArgb(0x22, 0x04, 0x81, 0x7B));
                row.BorderBrush = Brush("GreenBrush", Color.FromRgb(0x04, 0x81, 0x7B));
                row.BorderThickness = new Thickness(1);
            }
            else
            {
                row.Background = new SolidColorBrush(Color.FromArgb(0x0A, 0, 0, 0));
                row.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
                row.BorderThickness = new Thickness(1);
            }
        }
    }

    private Border MakeButton(string text, bool primary, Action onClick)
    {
        var label = new TextBlock
        {
            Text = text, FontFamily = Font("FontMono"), FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = primary
                ? new SolidColorBrush(Color.FromRgb(255, 255, 255))
                : Brush("Txt2Brush", Color.FromRgb(0xB9, 0xC2, 0xD6))
        };
        var btn = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            Child = label
        };
        if (primary)
        {
            var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(0x1F, 0x9E, 0x96), 0));
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(0x04, 0x81, 0x7B), 1));
            // A frozen brush can no longer be modified.
            grad.Freeze();
            btn.Background = grad;
            btn.BorderThickness = new Thickness(0);
        }
        else
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(0x0A, 0, 0, 0));
            btn.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
            btn.BorderThickness = new Thickness(1);
        }
        btn.MouseLeftButtonUp += (_, _) => onClick();
        return btn;
    }

    /// <summary>Resolves an app resource brush, falling back to the given literal colour.</summary>
    private static Brush Brush(string key, Color fallback)
    {
        // Application.Current can be null, e.g. outside a running application, and then the
        // fallback is used.
        var v = System.Windows.Application.Current?.TryFindResource(key) as Brush;
        if (v is not null) return v;
        var b = new SolidColorBrush(fallback); b.Freeze(); return b;
    }

    /// <summary>Resolves an app resource font family, falling back to a generic one.</summary>
    private static FontFamily Font(string key)
    {
        var v = System.Windows.Application.Current?.TryFindResource(key) as FontFamily;
        // A key containing "Mono" falls back to Consolas and any other key to Segoe UI, e.g.
        // "FontMono" gives Consolas and "FontDisplay" gives Segoe UI.
        return v ?? new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
    }
}
