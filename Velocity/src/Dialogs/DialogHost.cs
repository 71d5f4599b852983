using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Velocity.Services;

namespace Velocity.Dialogs;

/// <summary>
/// A modal-style overlay that renders a dialog as a Grid child that sits on top
/// of its content: a dimmed backdrop plus a scrollable, centred dialog. Place
/// one above the content whose backdrop should be blocked — e.g. as the last
/// child of a window's root grid — and call Show()/Close().
/// </summary>
public class DialogHost : Grid
{
    private readonly Border _backdrop;
    private readonly ContentPresenter _presenter;
    /// <summary>
    /// Guards Close and Esc. The lazy Show sets it before any content exists.
    /// </summary>
    private bool _isOpen;

    /// <summary>When false, clicks on the backdrop don't dismiss the dialog.</summary>
    public bool DismissOnBackdrop { get; set; }

    /// <summary>When false, Esc is ignored (use for modal, destructive dialogs where a stray key would be bad).</summary>
    public bool DismissOnEscape { get; set; } = true;

    /// <summary>Raised after the overlay has finished dismissing; the value is the DialogResult.</summary>
    public event EventHandler<bool?> Closed;

    public DialogHost()
    {
        // Hidden until Show. Collapsed also means it takes no input.
        Visibility = Visibility.Collapsed;
        // Stack above any sibling overlay — otherwise a dialog opened from an
        // already-open flyout renders underneath the flyout it was opened from.
        System.Windows.Controls.Panel.SetZIndex(this, 9999);
        // The host focuses itself so Esc reaches PreviewKeyDown; no focus
        // rectangle is drawn around it.
        Focusable = true;
        FocusVisualStyle = null;

        // The backdrop is a sibling (not an ancestor) of the ScrollViewer, so
        // clicks on the dialog card land on the card itself.
        _backdrop = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(179, 5, 7, 12)), // #B305070C
        };
        // Only clicks that hit the backdrop itself count, not clicks routed from elsewhere.
        _backdrop.MouseLeftButtonDown += OnBackdropClicked;

        _presenter = new ContentPresenter
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
        };

        // Centering happens on an outer grid that fills at least the viewport,
        // not on the presenter's own root, so a short dialog is centred and a
        // tall one starts at the top and can be scrolled.
        var scrollCenter = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        scrollCenter.Children.Add(_presenter);

        // Scrollable so a dialog taller than the window reaches its OWN
        // buttons by scrolling, rather than having them clipped off-screen.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false, // the host focuses itself so Esc reaches PreviewKeyDown
            Content = scrollCenter,
        };

        // The centring grid is never shorter than the scroller's visible area.
        scrollCenter.SetBinding(
            FrameworkElement.MinHeightProperty,
            new System.Windows.Data.Binding("ViewportHeight") { Source = scroller });

        scrollCenter.MouseLeftButtonDown += (s, e) =>
        {
            if (!DismissOnBackdrop) return;
            // Clicks inside the card bubble up with the card's element as OriginalSource. Only
            // empty space around the card dismisses.
            if (e.OriginalSource != scrollCenter && e.OriginalSource != scroller) return;
            Close(null);
        };

        // The backdrop is added first so the scroller and card draw above it.
        Children.Add(_backdrop);
        Children.Add(scroller);

        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Show a dialog whose content needs DataContext wiring before it's meaningful.</summary>
    public void Show(FrameworkElement content)
    {
        if (content is null) throw new System.ArgumentNullException(nameof(content));
        if (content is DialogControl dc)
        {
            // Removing the handler before adding it keeps one subscription if the same control is
            // shown twice.
            dc.RequestClose -= OnContentRequestClose;
            dc.RequestClose += OnContentRequestClose;
        }
        _presenter.Content = content;
        Open();
    }

    /// <summary>
    /// Lazy variant: shows the overlay immediately and only constructs the
    /// content <paramref name="factory"/> on a later background-priority pass,
    /// so even an expensive dialog constructor stops blocking the user's click.
    /// The factory runs on the UI thread (no cross-thread view instantiation).
    /// </summary>
    public void Show(Func<FrameworkElement> factory)
    {
        if (factory is null) throw new System.ArgumentNullException(nameof(factory));
        // Set before the content exists, so Esc or a backdrop click during the wait can dismiss
        // it. The deferred build then sees false and skips.
        _isOpen = true;
        // Drop any previous dialog's content immediately, so it doesn't linger
        // for the rest of its close animation.
        _presenter.Content = null;
        Visibility = Visibility.Visible;
        // Clears a running fade-out. An active animation would otherwise override the local
        // Opacity value.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        // Input priority lets layout run first, so the host can take focus.
        Dispatcher.BeginInvoke(() => Focus(), System.Windows.Threading.DispatcherPriority.Input);
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isOpen) return;  // dismissed before the factory ever ran
            FrameworkElement built;
            try
            {
                built = factory();
            }
            catch
            {
                // Don't leave the overlay stuck open half-built.
                FinishClose(null);
                return;
            }
            if (built is DialogControl dc2)
            {
                dc2.RequestClose -= OnContentRequestClose;
                dc2.RequestClose += OnContentRequestClose;
            }
            _presenter.Content = built;
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnContentRequestClose(object sender, bool? result) => Close(result);

    /// <summary>Dismiss the dialog (animated). Raises Closed with the result.</summary>
    public void Close(bool? result)
    {
        // A repeated Close is ignored, so Closed is raised once per open.
        if (!_isOpen) return;
        _isOpen = false;

        // Stop listening to the current dialog before it animates out, so a late
        // RequestClose (mashed button) can't reopen/close again.
        if (_presenter.Content is DialogControl dc)
            dc.RequestClose -= OnContentRequestClose;

        // With reduced effects the fade is skipped and Closed is raised at once.
        if (GraphicsCapability.ReducedEffects)
        {
            FinishClose(result);
            return;
        }
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        // Closed is raised only after the 120 ms fade, and the content stays shown until then.
        anim.Completed += (_, _) => FinishClose(result);
        BeginAnimation(OpacityProperty, anim);
    }

    private void FinishClose(bool? result)
    {
        // Releases the animation's hold on Opacity so the next Open can set it.
        BeginAnimation(OpacityProperty, null);
        Visibility = Visibility.Collapsed;
        // Content is dropped on close, so every Show must subscribe again.
        _presenter.Content = null;
        Closed?.Invoke(this, result);
    }

    private void Open()
    {
        _isOpen = true;
        Visibility = Visibility.Visible;
        // Focus this overlay itself so Esc reaches it — see the
        // Focusable/FocusVisualStyle note in the constructor.
        Dispatcher.BeginInvoke(() => Focus(), System.Windows.Threading.DispatcherPriority.Input);
        if (GraphicsCapability.ReducedEffects)
        {
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            return;
        }
        // Starts at 0 so the fade-in to 1 over 140 ms doesn't jump.
        Opacity = 0;
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
    }

    private void OnBackdropClicked(object sender, MouseButtonEventArgs e)
    {
        if (!DismissOnBackdrop) return;
        if (e.OriginalSource != _backdrop) return;
        Close(null);  // backdrop click = dismiss with no result (Cancel)
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so the host sees Esc before the focused child. Marking it
        // handled stops the child acting on it.
        if (!_isOpen || !DismissOnEscape) return;
        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }
    }
}
