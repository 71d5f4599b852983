using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Velocity;

/// <summary>
/// The startup splash shown while the application initialises.
///
/// Keep it cheap: it owns no network and no database access. It raises Finished once the
/// dwell time has elapsed.
/// </summary>
public partial class SplashWindow
{
    private readonly OneShotDispatcherTimer _timer;
    public event Action? Finished;

    public SplashWindow(int dwellMs = 3000, string? versionText = null)
    {
        InitializeComponent();
        // Show the version string the caller passes in.
        if (!string.IsNullOrWhiteSpace(versionText))
        {
            VersionText.Text = versionText;
        }
        Loaded += (_, __) => StartShimmer();
        // The dwell is clamped to at least 300 ms, so 0 or a negative value gives 300. The timer
        // is built here but only started in OnSourceInitialized.
        _timer = new OneShotDispatcherTimer(TimeSpan.FromMilliseconds(Math.Max(300, dwellMs)), () => Finished?.Invoke());
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Starting here counts the dwell from when the window has a handle, not from construction.
        _timer.Start();
    }

    private void StartShimmer()
    {
        try
        {
            // A stroke of light that glides back and forth along the track, forever.
            var travel = TrackBorder.Width - Shimmer.Width;
            var glide  = new DoubleAnimation(0, travel, TimeSpan.FromSeconds(1.1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse    = true,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            ShimmerShift.BeginAnimation(TranslateTransform.XProperty, glide);

            // Fade the window in.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        }
        catch { /* cosmetic only */ }
    }

    /// <summary>
    /// Fades out and closes. Safe if called more than once or before Loaded.
    /// </summary>
    public void FadeOutAndClose(Action? afterClosed = null)
    {
        try
        {
            // Starts from the current opacity, so a call during the fade-in fades out from
            // wherever it has reached.
            var a = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(220));
            a.Completed += (_, __) =>
            {
                try { Close(); } catch { }
                // afterClosed runs even if Close throws.
                afterClosed?.Invoke();
            };
            BeginAnimation(OpacityProperty, a);
        }
        catch
        {
            try { Close(); } catch { }
            afterClosed?.Invoke();
        }
    }

    // Minimal dispatcher timer wrapper that fires its callback once.
    private sealed class OneShotDispatcherTimer
    {
        private readonly System.Windows.Threading.DispatcherTimer _t;
        private readonly Action _cb;
        private bool _fired;
        public OneShotDispatcherTimer(TimeSpan interval, Action callback)
        {
            _cb = callback;
            _t = new System.Windows.Threading.DispatcherTimer { Interval = interval };
            _t.Tick += (_, __) =>
            {
                // Guards against a Tick already queued before Stop, so Finished is raised at most
                // once.
                if (_fired) return;
                _fired = true;
                _t.Stop();
                _cb();
            };
        }
        public void Start() => _t.Start();
    }
}
