using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Velocity.Controls;

/// <summary>
/// The fixed occupancy field behind the worker gauge:
/// always <see cref="Total"/> slots, the leading <see cref="Filled"/> lit.
/// </summary>
public class WorkerEqualizer : UserControl
{
    /// <summary>
    /// Shared by every slot of every instance.
    /// </summary>
    private static readonly Brush DimBrush =
        new SolidColorBrush(Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(int), typeof(WorkerEqualizer),
            new PropertyMetadata(0, OnVisualChanged));

    public static readonly DependencyProperty TotalProperty =
        DependencyProperty.Register(nameof(Total), typeof(int), typeof(WorkerEqualizer),
            new PropertyMetadata(24, OnVisualChanged));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(WorkerEqualizer),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0, 255, 163)), OnVisualChanged));

    /// <summary>
    /// Glow colour companion to <see cref="Accent"/>; changing it rebuilds the slots.
    /// </summary>
    public static readonly DependencyProperty GlowColorProperty =
        DependencyProperty.Register(nameof(GlowColor), typeof(Color), typeof(WorkerEqualizer),
            new PropertyMetadata(Color.FromRgb(0, 255, 163), OnVisualChanged));

    /// <summary>
    /// A single row, so the slots share the width equally.
    /// </summary>
    private readonly UniformGrid _track = new() { Rows = 1 };

    public WorkerEqualizer()
    {
        Height = 13;
        Content = _track;
        // Builds the first set of slots even when no property changes from its default.
        Loaded += (_, _) => Rebuild();
    }

    public int Filled { get => (int)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public int Total { get => (int)GetValue(TotalProperty); set => SetValue(TotalProperty, value); }
    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    public Color GlowColor
    {
        get => (Color)GetValue(GlowColorProperty);
        set => SetValue(GlowColorProperty, value);
    }

    /// <summary>
    /// Any property change discards and recreates every slot.
    /// </summary>
    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((WorkerEqualizer)d).Rebuild();

    private void Rebuild()
    {
        _track.Children.Clear();
        // Clamping caps the lit count. Filled 30 with Total 24 lights 24, and a negative Filled
        // lights none. A negative Total makes Math.Clamp throw.
        int filled = Math.Clamp(Filled, 0, Total);
        for (int i = 0; i < Total; i++)
        {
            _track.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(1.5, 0, 1.5, 0),
                // Live slots take the accent; dim means no worker here.
                Background = i < filled ? Accent : DimBrush
            });
        }
    }
}
