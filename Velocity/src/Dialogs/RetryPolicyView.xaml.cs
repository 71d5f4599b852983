using System;
using System.Linq;
using System.Windows;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

/// <summary>
/// Editor for a retry policy. Opened either for the app-wide default
/// (<see cref="RetryPolicyView()"/> — no inherit toggle) or for one job
/// (<see cref="RetryPolicyView(long)"/> — an inherit toggle falls back to the global default).
/// Persists straight to the workspace database via <see cref="RetryPolicyStore"/>.
/// </summary>
public partial class RetryPolicyView : DialogControl
{
    public RetryPolicyEditViewModel ViewModel { get; }

    private readonly long _jobId;
    private readonly bool _isGlobal;

    /// <summary>Seeds the editor with the app-wide default policy.</summary>
    public RetryPolicyView()
        : this(0, isGlobal: true) { }

    /// <summary>Seeds the editor with one job's own policy (or the global one, if it inherits).</summary>
    public RetryPolicyView(long jobId)
        : this(jobId, isGlobal: false) { }

    /// <summary>
    /// For the global editor the job id is unused and passed as 0.
    /// </summary>
    private RetryPolicyView(long jobId, bool isGlobal)
    {
        InitializeComponent();
        _jobId = jobId;
        _isGlobal = isGlobal;
        ViewModel = new RetryPolicyEditViewModel(isGlobal);
        DataContext = ViewModel;

        // The app-wide default has no higher policy to inherit from, so the toggle is hidden.
        if (isGlobal)
            InheritRow.Visibility = Visibility.Collapsed;

        Seed();
    }

    /// <summary>Load the current policy into the view model. Falls back to defaults on any read error.</summary>
    private void Seed()
    {
        var db = VelocityPaths.WorkspaceDb;
        try
        {
            if (_isGlobal)
            {
                Apply(RetryPolicyStore.GetGlobal(db));
            }
            else
            {
                var raw = RetryPolicyStore.GetRawJobPolicy(db, _jobId);
                // A blank stored job policy means the job inherits, so the fields show the global
                // values.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    ViewModel.InheritGlobal = true;
                    Apply(RetryPolicyStore.GetGlobal(db));
                }
                else
                {
                    ViewModel.InheritGlobal = false;
                    Apply(RetryPolicy.FromJson(raw));
                }
            }
        }
        catch
        {
            // Any read or parse failure seeds the built-in defaults rather than keeping the dialog
            // from opening.
            Apply(new RetryPolicy());
        }
    }

    private void Apply(RetryPolicy p)
    {
        ViewModel.Enabled = p.Enabled;
        ViewModel.TransientOnly = p.TransientOnly;
        // Clamped to at least 1, so a stored 0 shows as 1.
        ViewModel.MaxAttempts = Math.Max(1, p.MaxAttempts);
        // Joined with commas so that OnSave's comma split gives back the same list.
        ViewModel.DelaysText = string.Join(", ", p.Delays);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var db = VelocityPaths.WorkspaceDb;
        try
        {
            if (!_isGlobal && ViewModel.InheritGlobal)
            {
                // The edited fields are discarded, and null is stored as the job's policy.
                RetryPolicyStore.SaveJobPolicy(db, _jobId, null);
            }
            else
            {
                // Entries are trimmed and empty ones dropped, e.g. "a, , b," gives ["a", "b"].
                var p = new RetryPolicy
                {
                    Enabled = ViewModel.Enabled,
                    TransientOnly = ViewModel.TransientOnly,
                    MaxAttempts = Math.Max(1, ViewModel.MaxAttempts),
                    Delays = (ViewModel.DelaysText ?? "")
                        .Split(',')
                        .Select(s => s.Trim())
                        .Where(s => s.Length > 0)
                        .ToList()
                };
                if (_isGlobal) RetryPolicyStore.SaveGlobal(db, p.ToJson());
                else RetryPolicyStore.SaveJobPolicy(db, _jobId, p.ToJson());
            }
            // Closes only after a successful save; on failure the dialog stays open behind the
            // message.
            Close(true);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show("Couldn’t save the retry policy.\n\n" + ex.Message,
                "Retry policy", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
