using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velocity.Services;

namespace Velocity.Dialogs;

/// <summary>
/// Restore-target dialog for a SQL Server database. It hands its result back
/// through a plain <see cref="EndpointSpec"/> that the caller reads off <see cref="Result"/>.
///
/// Password handling: a non-empty box is saved to a CredentialStore entry under
/// a (possibly brand-new) ref. A blank box on edit keeps whatever ref the
/// existing config already had, rather than overwriting or clearing it.
/// </summary>
public partial class DatabaseTargetView : DialogControl
{
    /// <summary>
    /// Empty when there is no existing config or its ref is blank. Collect copies this value, and
    /// OnSave replaces it with the resolved ref.
    /// </summary>
    private readonly string _existingCredentialRef;

    /// <summary>Set when the user saves; null if cancelled.</summary>
    public EndpointSpec? Result { get; private set; }

    /// <summary>
    /// A null config means a new target, so the fields get the defaults localhost and 1433.
    /// </summary>
    public DatabaseTargetView(IReadOnlyDictionary<string, string>? existingCfg)
    {
        InitializeComponent();

        HostBox.Text = Val(existingCfg, "host", "localhost");
        PortBox.Text = Val(existingCfg, "port", "1433");
        InstanceBox.Text = Val(existingCfg, "instance");
        UserBox.Text = Val(existingCfg, "username");
        _existingCredentialRef = Val(existingCfg, "credentialRef");

        var auth = Val(existingCfg, "auth", "WindowsIntegrated");
        // Any auth value other than UsernamePassword (any case) selects item 0. This depends on
        // Windows being the first ComboBoxItem in the XAML.
        AuthBox.SelectedIndex =
            auth.Equals("UsernamePassword", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ApplyAuthState();

        // The hint appears only when a saved ref exists, because only then can a blank box keep a
        // password.
        PassHint.Text = string.IsNullOrEmpty(_existingCredentialRef) ? "" : "Leave blank to keep the saved password.";
    }

    /// <summary>
    /// With no selection this is false, so the dialog behaves as Windows authentication.
    /// </summary>
    private bool IsUserPassword => AuthBox.SelectedItem is ComboBoxItem o
                                   && string.Equals(o.Tag as string, "UsernamePassword", StringComparison.Ordinal);

    private void OnAuthChanged(object sender, SelectionChangedEventArgs e) => ApplyAuthState();

    private void ApplyAuthState()
    {
        var sql = IsUserPassword;
        // UserBox and PassBox are declared after AuthBox, so these checks cover the handler
        // running before they are assigned.
        if (UserBox != null) UserBox.IsEnabled = sql;
        if (PassBox != null) PassBox.IsEnabled = sql;
        SetTest(null, "Not tested");   // a changed auth mode invalidates the last result
    }

    // ---------------- connection test ----------------

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        var cfg = Collect();
        // A blank box is sent to the probe as null rather than as an empty string.
        var pwd = PassBox.Password ?? "";

        // Disabled so probes can't overlap. The finally block re-enables it even when the probe
        // fails.
        TestButton.IsEnabled = false;
        SetTest(null, "Connecting to server…");
        try
        {
            // The probe runs off the UI thread against master, so the dialog stays responsive
            // while it connects.
            var names = await Task.Run(() => SqlServerProbe.ListDatabases(
                SqlServerProbe.Build(cfg, string.IsNullOrEmpty(pwd) ? null : pwd, "master")));

            SetTest(true, $"Connected · {names.Count} database(s) on the server");
        }
        catch (Exception ex)
        {
            SetTest(false, "✗ " + FirstLine(ex.Message));
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    // ---------------- save / cancel ----------------

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text)) { Warn("Enter the server's host name or address."); return; }

        // Starting from the existing ref means a blank box on edit keeps the saved password.
        string credentialRef = _existingCredentialRef;
        if (IsUserPassword)
        {
            if (string.IsNullOrWhiteSpace(UserBox.Text)) { Warn("Enter the SQL Server username."); return; }

            var pwd = PassBox.Password ?? "";
            if (!string.IsNullOrEmpty(pwd))
            {
                // A new ref is created only when none exists. An existing ref's entry is
                // overwritten in place.
                if (string.IsNullOrEmpty(credentialRef))
                    credentialRef = CredentialStore.NewReference();
                try { CredentialStore.Save(credentialRef, pwd); }
                catch (Exception ex) { Warn("Could not save the password securely:\n" + FirstLine(ex.Message)); return; }
            }
            else if (string.IsNullOrEmpty(credentialRef))
            {
                Warn("Enter the password (the service restores headlessly and cannot prompt for it).");
                return;
            }
        }
        else
        {
            credentialRef = ""; // not used by Windows-integrated auth
        }

        var cfg = Collect();
        // Collect fills in the old ref, so it must be overwritten with the resolved one.
        cfg["credentialRef"] = credentialRef;

        Result = new EndpointSpec
        {
            Kind = "database",
            ProviderId = "sqlserver",
            Group = "",
            Name = "SQL Server restore target",
            Config = cfg,
        };
        Close(true);
    }

    private Dictionary<string, string> Collect() => new()
    {
        ["targetKind"] = "database",
        ["engine"] = "SqlServer",
        ["host"] = (HostBox.Text ?? "").Trim(),
        ["port"] = (PortBox.Text ?? "").Trim(),
        ["instance"] = (InstanceBox.Text ?? "").Trim(),
        ["auth"] = IsUserPassword ? "UsernamePassword" : "WindowsIntegrated",
        ["username"] = (UserBox.Text ?? "").Trim(),
        ["credentialRef"] = _existingCredentialRef,
    };

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    // ---------------- helpers ----------------

    private void SetTest(bool? ok, string msg)
    {
        TestStatus.Text = msg;
        var key = ok == true ? "GreenBrush" : ok == false ? "OrangeBrush" : "Txt3Brush";
        // FindResource throws on a missing key, which leaves the previous foreground in place.
        try { TestStatus.Foreground = (Brush)FindResource(key); }
        catch { /* keep default */ }
    }

    private static void Warn(string msg) =>
        ThemedMessageBox.Show(msg, "Restore target",
            MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Reads one key off the existing-target config, falling back when the
    /// config is missing, or the key is absent or blank.
    /// </summary>
    private static string Val(
        IReadOnlyDictionary<string, string>? cfg, string key, string fallback = "") =>
        cfg != null && cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>
    /// Keeps the status short. For example, a 200-character first line becomes 120 characters plus
    /// "…". Null or empty gives "Failed".
    /// </summary>
    private static string FirstLine(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "Failed";
        var i = s.IndexOf('\n');
        var line = i >= 0 ? s.Substring(0, i) : s;
        return line.Length > 120 ? line.Substring(0, 120) + "…" : line;
    }
}
