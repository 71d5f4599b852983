using System;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Velocity.Licensing;
using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Licensing.Services;
using Velocity.Services;

namespace Velocity.Dialogs
{
    /// <summary>
    /// License details with legal/ownership context: licensee contact, key,
    /// expiry, machine, plus the company ownership + service website.
    /// </summary>
    public partial class LicenseInfoDialog : DialogControl
    {
        // ── legal/ownership settings ──
        internal const string CompanyName = "CalbeTor";
        /// <summary>
        /// The trailing space separates the sentence from the company name. Prefix, name and suffix
        /// form one sentence both in the dialog and in the plain-text notice.
        /// </summary>
        internal const string OwnershipPrefix =
            "Velocity Backup Suite is licensed, not sold. Use of this software is subject to the terms of your license agreement with ";
        internal const string OwnershipSuffix = ".";
        internal const string WebsiteUrl = "https://calbetor.example";
        internal const string WebsiteDisplay = "calbetor.example";

        private static readonly Color OkColor = Color.FromRgb(34, 197, 94);     // #22C55E
        private static readonly Color WarnColor = Color.FromRgb(255, 176, 32);  // #FFB020
        private static readonly Color BadColor = Color.FromRgb(255, 77, 106);   // #FF4D6A

        public bool WantsUpdate { get; private set; }

        /// <summary>
        /// Stays empty until Populate finishes.
        /// </summary>
        private string _plainDetails = "";

        public LicenseInfoDialog()
        {
            InitializeComponent();
            // If anything in Populate throws, only the banner is set: the fields stay blank and
            // _plainDetails stays empty, so Copy details puts an empty string on the clipboard.
            try { Populate(); }
            catch (Exception ex)
            {
                StatusHeadline.Text = "License details unavailable";
                StatusExplain.Text = "The license record could not be read. " + ex.Message;
            }
        }

        // ── data binding ──────────────────────────────────────────────────

        private void Populate()
        {
            string db = VelocityPaths.WorkspaceDb;
            var cached = LicenseCache.Load();
            // Validation runs before the null check, so it happens even when nothing is cached.
            LicenseStatus status = new LicenseValidator().ValidateStartup();

            if (cached?.Assertion == null)
            {
                // Unlicensed state — nothing was ever issued on this machine.
                SetStatus(BadColor, "No license active",
                    "This copy of Velocity is not licensed. Backups will not run until a license key is entered or a free trial is started.");
                ValName.Text = ValEmail.Text = ValPhone.Text = ValTenant.Text =
                    ValType.Text = ValKey.Text = ValIssued.Text = ValExpiry.Text =
                    ValSeats.Text = "—";
                ValMachine.Text = MachineFingerprint.MachineName;
                ValMachineId.Text = ShortId(MachineFingerprint.GetMachineHash());
                ValActivation.Text = "—";
                ValLastCheck.Text = "Never";
                ApplyCopyright();
                // Runs last because it reads StatusHeadline and every Val field as already
                // displayed.
                _plainDetails = BuildPlainDetails();
                return;
            }

            SignedAssertion a = cached.Assertion;
            LicenseeDto who = cached.Licensee;
            PolicyDto policy = cached.EffectivePolicy ?? PolicyDto.Fallback();
            bool trial = string.Equals(a.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);

            // Licensee record first, then the workspace setting, then a dash. FirstNonEmpty
            // returns the first value that is not blank, trimmed.
            ValName.Text = FirstNonEmpty(who?.CustomerName, Setting(db, "LICUserName"), "—");
            ValEmail.Text = FirstNonEmpty(who?.Email, Setting(db, "LICUserEmail"), "—");
            ValPhone.Text = FirstNonEmpty(who?.Phone, "—");
            ValTenant.Text = FirstNonEmpty(who?.TenantCode, "—");

            ValType.Text = trial ? "Free trial" : FirstNonEmpty(a.LicenseType, "Paid");
            // The stored masked key wins. MaskKey returns "" for a blank key, so a missing raw key
            // falls through to the workspace setting and then to the dash.
            ValKey.Text = FirstNonEmpty(cached.MaskedLicenseKey, MaskKey(cached.LicenseKey),
                                        MaskKey(Setting(db, "LICKey")), "—");
            // A default DateTime is treated as "not issued" and shown as a dash.
            ValIssued.Text = a.IssuedUtc != default
                ? LicenseVerifier.AsUtc(a.IssuedUtc).ToLocalTime().ToString("d MMM yyyy") : "—";

            int? days = LicenseRules.DaysUntilExpiry(cached);
            if (a.ExpiryUtc.HasValue)
            {
                string on = LicenseVerifier.AsUtc(a.ExpiryUtc.Value).ToLocalTime().ToString("d MMM yyyy");
                // A null day count shows the date alone. Otherwise days = -3 gives "(3 days ago)",
                // 0 gives "(today)" and 1 gives "(1 day left)".
                ValExpiry.Text = days is null ? on
                    : days.Value < 0 ? $"{on}  ({-days.Value} day{Plural(-days.Value)} ago)"
                    : days.Value == 0 ? $"{on}  (today)"
                    : $"{on}  ({days.Value} day{Plural(days.Value)} left)";
            }
            else ValExpiry.Text = "Never (perpetual license)";

            // Zero or negative seat counts show a dash. Otherwise 1 gives "1 computer" and 3 gives
            // "3 computers".
            ValSeats.Text = policy.MaxActiveMachines <= 0 ? "—"
                          : policy.MaxActiveMachines + " computer" + Plural(policy.MaxActiveMachines);
            ValMachine.Text = MachineFingerprint.MachineName;
            // The licensed path shows the hash stored in the assertion, while the unlicensed path
            // shows this machine's own hash.
            ValMachineId.Text = ShortId(a.MachineHash);
            ValActivation.Text = cached.ActivationId > 0 ? "#" + cached.ActivationId : "—";
            ValLastCheck.Text = DescribeLastCheck(cached, policy, trial);

            ApplyStatus(status, cached, days, trial);
            ApplyCopyright();
            // Must follow ApplyStatus, because the copied block's second line is the banner
            // headline.
            _plainDetails = BuildPlainDetails();
        }

        // ── status banner: plain, direct sentence telling them where they are ──
        private void ApplyStatus(LicenseStatus status, LicenseCache.CachedLicense cached, int? days, bool trial)
        {
            switch (status)
            {
                case LicenseStatus.Valid:
                case LicenseStatus.TrialValid:
                    // The warning window is 0 to 7 days inclusive. A negative count under a Valid
                    // or TrialValid status falls through to the green banner.
                    if (days.HasValue && days.Value <= 7 && days.Value >= 0)
                        SetStatus(WarnColor,
                            trial ? "Trial ending soon" : "License expiring soon",
                            $"This license expires in {days.Value} day{Plural(days.Value)}. " +
                            (trial ? "When it ends, backups stop. Enter a license key to continue."
                                   : "Renew before then to avoid interruption. Scheduled backups continue as normal until it expires."));
                    else
                        SetStatus(OkColor,
                            trial ? "Trial active" : "License active",
                            trial ? "All features are available during the trial. Backups run on schedule."
                                  : "Everything is working normally. Scheduled and manual backups run without restriction.");
                    break;

                case LicenseStatus.TrialExpired:
                    SetStatus(BadColor, "Trial ended",
                        "The free trial has finished and backups are no longer running. Enter a license key to resume protection.");
                    break;

                case LicenseStatus.Blocked:
                    SetStatus(BadColor, "License not valid for this computer",
                        "This license is registered to a different machine. This usually means the license file was copied " +
                        "from another computer, or the hardware changed. Contact support to move the license.");
                    break;

                // Covers Expired and any other status value not matched above.
                default: // Expired
                    // Grace is judged against the last successful server contact, which may be
                    // null.
                    if (LicenseRules.WithinPostExpiryGrace(cached, LicenseHeartbeat.LastServerOkUtc()))
                        SetStatus(WarnColor,
                            "License expired — running on grace period",
                            "The license has expired but backups are still running for a short grace period. " +
                            "Renew now: when the grace period ends, they stop.");
                    else
                        SetStatus(BadColor, "License expired",
                            "The license has expired and backups are no longer running. Renew to resume protection. " +
                            "Your existing backups are untouched.");
                    break;
            }
        }

        private static string DescribeLastCheck(LicenseCache.CachedLicense cached, PolicyDto policy, bool trial)
        {
            var last = LicenseHeartbeat.LastServerOkUtc();
            if (last == null) return "Never reached the license server";

            var ago = DateTime.UtcNow - last.Value;
            // Under 90 minutes reads "Just now" and under 36 hours reads whole hours. Longer gaps
            // read whole days, so 2.6 days shows "2 days ago".
            string agoText = ago.TotalMinutes < 90 ? "Just now"
                           : ago.TotalHours < 36 ? $"{(int)ago.TotalHours} hours ago"
                           : $"{(int)ago.TotalDays} day{Plural((int)ago.TotalDays)} ago";

            // Remaining allowance is the tolerance minus the time since the last contact. Trials
            // count it in hours, other licences in days, and Math.Max(1, …) shows a positive
            // remainder under one unit as 1 rather than 0.
            var left = LicenseRules.OfflineToleranceFor(cached, policy) - ago;
            string tail = left <= TimeSpan.Zero ? "  — offline allowance used up"
                        : trial ? $"  — {(int)Math.Max(1, left.TotalHours)} hours of offline use remaining"
                        : $"  — {(int)Math.Max(1, left.TotalDays)} days of offline use remaining";

            return $"{agoText} ({last.Value.ToLocalTime():d MMM yyyy HH:mm}){tail}";
        }

        // ── copyright / ownership (read from the assembly so it always matches the build) ──

        internal static string CopyrightNotice()
        {
            try
            {
                var attr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>();
                return string.IsNullOrWhiteSpace(attr?.Copyright) ? "© CalbeTor. All rights reserved." : attr.Copyright.Trim();
            }
            catch { return "© CalbeTor. All rights reserved."; }
        }

        /// <summary>Plain text, for the copied-details block.</summary>
        internal static string CopyrightNoticePlain()
            => CopyrightNotice() + "\n" + OwnershipPrefix + CompanyName + OwnershipSuffix;

        private void SetStatus(Color color, string headline, string explain)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush is immutable, so WPF need not track it for changes.
            brush.Freeze();
            StatusDot.Fill = brush;
            StatusHeadline.Text = headline;
            StatusExplain.Text = explain;
        }

        private string BuildPlainDetails()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Velocity license details");
            sb.AppendLine("========================");
            sb.AppendLine(StatusHeadline.Text);
            sb.AppendLine();
            sb.AppendLine($"Name        : {ValName.Text}");
            sb.AppendLine($"Email       : {ValEmail.Text}");
            sb.AppendLine($"Phone       : {ValPhone.Text}");
            sb.AppendLine($"Account     : {ValTenant.Text}");
            sb.AppendLine();
            sb.AppendLine($"Type        : {ValType.Text}");
            sb.AppendLine($"License key : {ValKey.Text}");
            sb.AppendLine($"Issued      : {ValIssued.Text}");
            sb.AppendLine($"Expires     : {ValExpiry.Text}");
            sb.AppendLine($"Seats       : {ValSeats.Text}");
            sb.AppendLine();
            sb.AppendLine($"Machine     : {ValMachine.Text}");
            sb.AppendLine($"Machine ID  : {ValMachineId.Text}");
            sb.AppendLine($"Activation  : {ValActivation.Text}");
            sb.AppendLine($"Last checked: {ValLastCheck.Text}");
            sb.AppendLine();
            sb.AppendLine($"Client      : {AppSettings.ClientVersion}");
            return sb.ToString();
        }

        // ── helpers ───────────────────────────────────────────────────────

        private static string Setting(string db, string key)
        {
            // A null or a failed read becomes "" so the FirstNonEmpty chains can fall through to
            // their next choice.
            try { return SettingsStore.Get(db, key, "") ?? ""; }
            catch { return ""; }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }

        private static string MaskKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            key = key.Trim();
            // Keys over 4 characters keep their last 4, so "ABCD-1234" becomes "•••••  1234".
            // Shorter keys become one bullet per character.
            return key.Length > 4 ? "•••••  " + key.Substring(key.Length - 4) : new string('•', key.Length);
        }

        private static string ShortId(string hash)
            => string.IsNullOrWhiteSpace(hash) ? "—" : (hash.Length <= 8 ? hash : hash.Substring(0, 8)) + "…";

        private static string Plural(int n) => n == 1 ? "" : "s";

        // ── handlers ──────────────────────────────────────────────────────

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_plainDetails);
                // The button caption is never reset while the dialog stays open.
                if (sender is Button b) b.Content = "Copied";
            }
            catch { if (sender is Button b) b.Content = "Copy failed"; }
        }

        private void ApplyCopyright()
        {
            CopyrightText.Text = CopyrightNotice();
            LicenseSentenceRun.Text = OwnershipPrefix;
            CompanyRun.Text = CompanyName;
            LicenseSentenceEndRun.Text = OwnershipSuffix;
        }

        private void OnWebsiteNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marking the event handled stops the Hyperlink's own navigation. The page opened is
            // WebsiteUrl, not the NavigateUri in the markup.
            e.Handled = true;
            try { BrowserLauncher.OpenUrl(WebsiteUrl); }
            catch { /* keep the dialog open */ }
        }

        private void OnUpdate(object sender, RoutedEventArgs e)
        {
            // Set before closing so the caller can read it once the dialog returns.
            WantsUpdate = true;
            Close(true);
        }
        private void OnClose(object sender, RoutedEventArgs e) => Close(false);
    }
}
