using System.Collections.ObjectModel;
using System.Linq;
using Velocity.Engine;
using Velocity.Mvvm;

namespace Velocity.ViewModels
{
    // Retry-on-failure policy editor. ONE ViewModel serves both the global defaults page
    // and the per-job retry picker, differing only by the "Use global default" (inherit)
    // toggle, which only matters for the per-job picker.
    public class RetryPolicyEditViewModel : ObservableObject
    {
        // True for the global-defaults page; false for the per-job picker.
        public bool IsGlobal { get; }

        // The global page uses eyebrow 'GLOBAL DEFAULTS' + title 'Default retry on failure';
        // the per-job picker uses eyebrow 'RETRY POLICY' + title 'Retry on failure'.
        public string Eyebrow => IsGlobal ? "GLOBAL DEFAULTS" : "RETRY POLICY";
        public string Heading => IsGlobal ? "Default retry on failure" : "Retry on failure";
        public string Blurb => IsGlobal
            ? "Applies to every job that hasn’t set its own retry policy."
            : "Set a policy just for this job, or inherit the global default.";

        // Per-job picker only — "Use global default".
        private bool _inheritGlobal;
        /// <summary>
        /// Stored on both pages; nothing here resets or ignores it when IsGlobal is true.
        /// </summary>
        public bool InheritGlobal
        {
            get => _inheritGlobal;
            set => SetProperty(ref _inheritGlobal, value);
        }

        // 'Retry on failure' toggle.
        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }

        // 'Retry only when the failure seems temporary' — true → the policy applies to
        // transient failures only, false → after any failure.
        private bool _transientOnly = true;
        public bool TransientOnly
        {
            get => _transientOnly;
            set => SetProperty(ref _transientOnly, value);
        }

        // 'Number of attempts' value.
        private int _maxAttempts = 3;
        public int MaxAttempts
        {
            get => _maxAttempts;
            // The setter takes any int; only the picker's options keep the choice within 1 to 10.
            set => SetProperty(ref _maxAttempts, value);
        }

        // 'Pause between attempts', comma-separated.
        private string _delaysText = "15m, 1d";
        public string DelaysText
        {
            get => _delaysText;
            // Held as the raw text shown in the box; nothing here parses or checks it.
            set => SetProperty(ref _delaysText, value);
        }

        // Attempt-count options 1…10.
        public ObservableCollection<int> MaxAttemptsOptions { get; } =
            new ObservableCollection<int>(Enumerable.Range(1, 10));

        /// <summary>
        /// IsGlobal is fixed at construction, so Eyebrow, Heading and Blurb never change and raise
        /// no notifications.
        /// </summary>
        public RetryPolicyEditViewModel(bool isGlobal) => IsGlobal = isGlobal;
    }
}
