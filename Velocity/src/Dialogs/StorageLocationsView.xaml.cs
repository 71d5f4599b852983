using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Weltalio.Drive.Contracts;
using Velocity.Engine;
using Velocity.Licensing;
using Velocity.Services;
using Velocity.Services.WeltalioDrive;

namespace Velocity.Dialogs;

public partial class StorageLocationsView : DialogControl
{
    /// <summary>
    /// This edits StorageLocationStore rows. _editingId is 0 for an unsaved location, and an empty
    /// _editingCredentialRef means no stored secret.
    /// </summary>
    private readonly StorageLocationStore _store = new();
    private long _editingId;
    private string _editingCredentialRef = "";
    private string _driveEmail = "";
    private readonly bool _pickMode;

    /// <summary>Set when the user picks a location; null when dismissed without picking.</summary>
    public long? PickedEndpointId { get; private set; }

    public StorageLocationsView()
        : this(false)
    {
    }

    public StorageLocationsView(bool pickMode)
        : this(pickMode, 0)
    {
    }

    public StorageLocationsView(bool pickMode, long preselectEndpointId)
    {
        InitializeComponent();
        _pickMode = pickMode;
        KindBox.SelectedIndex = 0;
        EncBox.SelectedIndex = 0;
        ValidateCertBox.IsChecked = true;
        LoadList(preselectEndpointId);
        UpdateDeleteState();
        if (_pickMode)
            UseLocationButton.Visibility = Visibility.Visible;
        // This is not awaited, so the constructor returns at once. The await resumes on the
        // dispatcher, so LoadList runs on the UI thread.
        _ = RefreshWeltalioStateAsync();
    }

    /// <summary>
    /// Weltalio Drive locations show the account's backup state in their summary. The state
    /// is fetched once, and the list is reloaded only when it changed.
    /// </summary>
    private async Task RefreshWeltalioStateAsync()
    {
        // Only worth doing when the list actually shows a Weltalio Drive destination.
        bool any;
        // If the store can't be listed, the refresh is skipped silently.
        try { any = _store.List().Any(r => IsWeltalioProvider(r.ProviderId)); }
        catch { return; }
        if (!any) return;

        // The state is captured before the status call so that a change can be detected.
        var before = WeltalioDriveConnection.LastInfo?.ServiceState;
        await Task.Run(() => WeltalioDriveConnection.StatusAsync(TimeSpan.Zero));

        // When no state was known before, the summaries were built without one, so the list is
        // always reloaded in that case. The casts make the comparison numeric.
        if ((int?)WeltalioDriveConnection.LastInfo?.ServiceState == (int?)before && before != null)
            return; // same state — the visible line is still accurate

        // Reselecting after the reload fires OnSelectLocation, which refills the form from the
        // stored row. An unsaved new location (Id 0) selects nothing.
        var sel = LocationsList.SelectedItem as StorageLocationListItem;
        LoadList(sel?.Id ?? 0);
    }

    // ── List + selection ─────────────────────────────────────────────────

    private void LoadList(long selectId = 0)
    {
        var items = _store.List().Select(r => new StorageLocationListItem
        {
            Id = r.Id,
            Name = r.Name,
            ProviderId = r.ProviderId,
            ConfigJson = r.ConfigJson,
            Enabled = r.Enabled,
            Summary = Summarize(r.ProviderId, r.ConfigJson)
        }).ToList();

        // A new ItemsSource clears the selection. A selectId of 0, or an id not in the list,
        // leaves nothing selected.
        LocationsList.ItemsSource = items;
        if (selectId > 0)
            LocationsList.SelectedItem = items.FirstOrDefault(i => i.Id == selectId);
    }

    private void OnSelectLocation(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (null) leaves the form as it is.
        if (LocationsList.SelectedItem is StorageLocationListItem item)
            LoadIntoForm(item);
    }

    private void LoadIntoForm(StorageLocationListItem item)
    {
        _editingId = item.Id;
        NameBox.Text = item.Name;

        var cfg = ParseConfig(item.ConfigJson);
        var isWeltalio = IsWeltalioProvider(item.ProviderId);
        var isDrive = IsDriveProvider(item.ProviderId);
        // Any provider that isn't Weltalio, Drive or local is edited as FTP, including unknown ids.
        var isFtp = !isWeltalio && !isDrive && !IsLocalProvider(item.ProviderId);

        // These indices must match the ComboBoxItem order in the XAML: 0 FTP, 1 Local, 2 Google
        // Drive, 3 Weltalio Drive. Setting the index fires OnKindChanged, which shows the matching
        // panel.
        KindBox.SelectedIndex = isWeltalio ? 3 : (isDrive ? 2 : (isFtp ? 0 : 1));

        // Weltalio rows fall through to the final else branch, which clears the credential reference
        // and the folder box.
        if (isDrive)
        {
            DriveFolderBox.Text = cfg.GetValueOrDefault("folder", "");
            _editingCredentialRef = cfg.GetValueOrDefault("credentialRef", "");
            _driveEmail = cfg.GetValueOrDefault("account", "");
            SetDriveStatus();
        }
        else if (isFtp)
        {
            HostBox.Text = cfg.GetValueOrDefault("host", "");
            PortBox.Text = cfg.GetValueOrDefault("port", "21");
            UserBox.Text = cfg.GetValueOrDefault("user", "");
            RootBox.Text = cfg.GetValueOrDefault("root", "/");
            SelectComboByContent(EncBox, cfg.GetValueOrDefault("encryption", "Auto"));
            // The box (check the certificate) is unchecked only when the stored validateAnyCert is
            // "true", ignoring case. A missing or other value keeps it checked, and a JSON boolean
            // true also arrives as "true" through ParseConfig.
            ValidateCertBox.IsChecked = !string.Equals(cfg.GetValueOrDefault("validateAnyCert", "false"), "true", StringComparison.OrdinalIgnoreCase);
            _editingCredentialRef = cfg.GetValueOrDefault("credentialRef", "");
            // The stored password is never loaded back into the box. A blank box on save means the
            // saved password is kept.
            PassBox.Password = "";
            PassHint.Text = string.IsNullOrEmpty(_editingCredentialRef) ? "" : "Leave blank to keep the saved password.";
        }
        else
        {
            FolderBox.Text = cfg.GetValueOrDefault("path", "");
            _editingCredentialRef = "";
        }

        // repositoryRoot is read for every kind because OnSave writes it for every kind.
        RepoFolderBox.Text = cfg.GetValueOrDefault("repositoryRoot", "");

        SetTest(null, "Not tested");
        UpdateDeleteState();
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // An Id of 0 marks an unsaved location, and Delete stays disabled until it is saved.
        _editingId = 0;
        _editingCredentialRef = "";
        _driveEmail = "";
        // This fires OnSelectLocation with null, which changes nothing, and the fields are reset
        // below.
        LocationsList.SelectedItem = null;
        NameBox.Text = "";
        KindBox.SelectedIndex = 0;
        HostBox.Text = "";
        PortBox.Text = "21";
        UserBox.Text = "";
        PassBox.Password = "";
        RootBox.Text = "/";
        EncBox.SelectedIndex = 0;
        ValidateCertBox.IsChecked = true;
        FolderBox.Text = "";
        DriveFolderBox.Text = "Velocity Backup Suites";
        RepoFolderBox.Text = "VelocityBackups";
        SetDriveStatus();
        PassHint.Text = "";
        SetTest(null, "Not tested");
        UpdateDeleteState();
        NameBox.Focus();
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        // The method returns early while any panel is still null, which happens if the event fires
        // before InitializeComponent has created them.
        if (FtpPanel == null || LocalPanel == null || DrivePanel == null || WeltalioPanel == null) return;
        var idx = KindBox.SelectedIndex;
        FtpPanel.Visibility = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
        LocalPanel.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
        DrivePanel.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
        WeltalioPanel.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder" };
        if (dlg.ShowDialog() == true)
            FolderBox.Text = dlg.FolderName;
    }

    /// <summary>
    /// Interactive Google sign-in. The refresh token is encrypted into CredentialStore and
    /// only its reference is stored in the location's ConfigJson.
    /// </summary>
    private async void OnConnectDrive(object sender, RoutedEventArgs e)
    {
        ConnectDriveButton.IsEnabled = false;
        string prev = DriveStatus.Text;
        DriveStatus.Text = "Opening browser… complete sign-in there";
        DriveStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt2Brush");
        try
        {
            // The sign-in is abandoned after 3 minutes. Expiry arrives as
            // OperationCanceledException.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
            (string token, string email) = await GoogleDriveAuth.SignInInteractiveAsync(null, null, cts.Token);

            // The token is written now, before the location is saved. When the existing reference
            // is reused, the stored row already points at the new token even if the user never
            // presses Save location.
            string cred = OwnCredentialRef();
            CredentialStore.Save(cred, token);
            _editingCredentialRef = cred;
            _driveEmail = email;
            SetDriveStatus();
            SetTest(true, "Connected — save to keep this location");
        }
        catch (OperationCanceledException)
        {
            // The previous text is restored only if a credential already existed. Otherwise the
            // status goes back to "Not connected".
            DriveStatus.Text = string.IsNullOrEmpty(_editingCredentialRef) ? "Not connected" : prev;
            DriveStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt3Brush");
            Warn("Google sign-in timed out or was cancelled.");
        }
        catch (BrowserUnavailableException)
        {
            DriveStatus.Text = string.IsNullOrEmpty(_editingCredentialRef) ? "Not connected" : prev;
            DriveStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt3Brush");
            var go = ThemedMessageBox.Show(
                "No web browser was found on this machine, so Google sign-in can't open.\n\n" +
                "Install a browser (Microsoft Edge or Google Chrome) or set a default browser in " +
                "Windows, then press Connect Google Drive again.\n\n" +
                "Open Windows browser settings now?",
                "No browser found", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (go == MessageBoxResult.Yes)
            {
                if (!BrowserLauncher.TryOpenDefaultAppsSettings())
                    Warn("Couldn't open Windows settings automatically. Open Settings → Apps → Default apps and set a default web browser.");
            }
        }
        catch (Exception ex)
        {
            DriveStatus.Text = string.IsNullOrEmpty(_editingCredentialRef) ? "Not connected" : prev;
            DriveStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt3Brush");
            Warn("Could not connect Google Drive:\n\n" + FirstLine(ex.Message));
        }
        finally
        {
            ConnectDriveButton.IsEnabled = true;
        }
    }

    private void SetDriveStatus()
    {
        if (DriveStatus == null) return;
        bool connected = !string.IsNullOrEmpty(_editingCredentialRef);
        DriveStatus.Text = connected
            ? (string.IsNullOrEmpty(_driveEmail) ? "Connected" : "Connected: " + _driveEmail)
            : "Not connected";
        DriveStatus.Foreground = (System.Windows.Media.Brush)FindResource(connected ? "GreenBrush" : "Txt3Brush");
        ConnectDriveButton.Content = connected ? "Reconnect" : "Connect Google Drive";
    }

    private void OnBrowseRemote(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text))
        {
            Warn("Enter the FTP host (and credentials) first, then browse.");
            return;
        }

        // The root is passed to the window separately, so the out value is discarded.
        var loc = BuildFtpLocation(out _);
        var win = new RemoteFolderWindow(loc, ResolveSecretForTest(), string.IsNullOrWhiteSpace(RootBox.Text) ? "/" : RootBox.Text.Trim()) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && !string.IsNullOrEmpty(win.SelectedPath))
            RootBox.Text = win.SelectedPath;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            Warn("Please enter a name for this location.");
            return;
        }

        var cfg = new Dictionary<string, string>();
        string providerId, group;

        if (KindBox.SelectedIndex == 1) // local folder
        {
            if (string.IsNullOrWhiteSpace(FolderBox.Text))
            {
                Warn("Please choose a folder.");
                return;
            }
            providerId = "files";
            group = "Local";
            cfg["path"] = FolderBox.Text.Trim();
        }
        else if (KindBox.SelectedIndex == 2) // Google Drive
        {
            if (string.IsNullOrEmpty(_editingCredentialRef))
            {
                Warn("Connect a Google account first — press Connect Google Drive.");
                return;
            }
            providerId = "gdrive";
            group = "Cloud";
            cfg["folder"] = (DriveFolderBox.Text ?? "").Trim();
            cfg["account"] = _driveEmail ?? "";
            cfg["authmode"] = "oauth";
            cfg["scope"] = "drive.file";
            cfg["credentialRef"] = _editingCredentialRef;
        }
        else if (KindBox.SelectedIndex == 3) // Weltalio Drive
        {
            // Weltalio stores no credential. Only repositoryRoot is written below.
            providerId = "datomidrive";
            group = "Cloud";
        }
        else // FTP
        {
            if (string.IsNullOrWhiteSpace(HostBox.Text))
            {
                Warn("Please enter the FTP host.");
                return;
            }
            providerId = "ftp";
            group = "Network";
            cfg["host"] = HostBox.Text.Trim();
            // The port is stored as text and not checked here. BuildFtpLocation falls back to 21
            // only when it can't parse the value.
            cfg["port"] = string.IsNullOrWhiteSpace(PortBox.Text) ? "21" : PortBox.Text.Trim();
            cfg["user"] = (UserBox.Text ?? "").Trim();
            cfg["root"] = string.IsNullOrWhiteSpace(RootBox.Text) ? "/" : RootBox.Text.Trim();
            cfg["encryption"] = SelectedEncryption();
            cfg["validateAnyCert"] = ValidateCertBox.IsChecked == true ? "false" : "true";

            // Password: a newly typed one is encrypted into CredentialStore and only its
            // reference is kept in the config JSON. Blank keeps whatever is already saved.
            string newSecret = PassBox.Password ?? "";
            // Order matters: the secret is stored before the row, so if CredentialStore.Save
            // throws, the row is not written and still points at the old secret.
            string cred = _editingCredentialRef;
            if (!string.IsNullOrEmpty(newSecret))
            {
                cred = OwnCredentialRef();
                try
                {
                    CredentialStore.Save(cred, newSecret);
                }
                catch (Exception ex)
                {
                    Warn("Could not store the password: " + ex.Message);
                    return;
                }
                // This is set before _store.Save runs, so if the row save fails, a retry reuses
                // this reference.
                _editingCredentialRef = cred;
            }
            // A new FTP location saved without a password stores an empty reference.
            cfg["credentialRef"] = cred ?? "";
        }

        // Whitespace goes first and then leading and trailing slashes. For example, "
        // /Velocity/Main/ " becomes "Velocity/Main", and Summarize adds one leading "/" back. This
        // is written for every kind.
        cfg["repositoryRoot"] = (RepoFolderBox.Text ?? "").Trim().Trim('/', '\\');

        var row = new StorageLocationRow
        {
            Id = _editingId,
            Name = NameBox.Text.Trim(),
            ProviderId = providerId,
            Group = group,
            ConfigJson = JsonSerializer.Serialize(cfg),
            Enabled = true
        };

        try
        {
            long id = _store.Save(row);
            _editingId = id;
            // Local and Weltalio configs carry no credentialRef, so for them this clears the field
            // to "".
            _editingCredentialRef = cfg.GetValueOrDefault("credentialRef", ""); // may have been provisioned fresh
            // LoadList reselects the saved row, which fires OnSelectLocation and resets the status
            // to "Not tested" through LoadIntoForm, so "Saved" has to be set after this call to
            // stay visible.
            LoadList(id);
            SetTest(true, "Saved");
        }
        catch (Exception ex)
        {
            Warn("Could not save: " + ex.Message);
        }
    }

    /// <summary>
    /// This location's own credential reference.
    ///
    /// A location must never share its credential with another one: when the current
    /// reference is also held by another stored location, a fresh reference is issued
    /// instead. Detection reads the stored locations' ConfigJson directly.
    /// </summary>
    private string OwnCredentialRef()
    {
        string current = _editingCredentialRef ?? "";
        if (string.IsNullOrEmpty(current)) return CredentialStore.NewReference();
        try
        {
            foreach (var other in _store.List())
            {
                // Only other locations count — this one's own stored row may still
                // carry the reference being replaced.
                if (other.Id == _editingId || string.IsNullOrWhiteSpace(other.ConfigJson))
                    continue;
                using var doc = System.Text.Json.JsonDocument.Parse(other.ConfigJson);
                if (doc.RootElement.TryGetProperty("credentialRef", out var el) &&
                    string.Equals(el.GetString() ?? "", current, StringComparison.Ordinal))
                    return CredentialStore.NewReference();
            }
        }
        catch
        {
            // If the other locations can't be read, a new reference is issued so that sharing
            // stays impossible.
            return CredentialStore.NewReference();
        }
        return current;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_editingId <= 0)
        {
            Warn("Select a saved location to delete.");
            return;
        }
        var confirm = ThemedMessageBox.Show($"Delete \"{NameBox.Text}\"?\n\nJobs that use it must be pointed elsewhere first.", "Delete location", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // Delete returns false when the location is still in use. ReferencingJobs may still come
        // back empty, which gives the generic message.
        if (!_store.Delete(_editingId))
        {
            var refs = _store.ReferencingJobs(_editingId);
            if (refs.Count > 0)
            {
                var lines = new System.Collections.Generic.List<string>();
                foreach (var (jobName, endpoint) in refs)
                    lines.Add(string.IsNullOrEmpty(endpoint) ? $"  • {jobName}" : $"  • {jobName}  ({endpoint})");
                Warn("This location can't be deleted because it's still used by:\n\n" + string.Join("\n", lines) +
                     "\n\nPoint these jobs at a different location (or delete the jobs) first, then try again.");
            }
            else
            {
                Warn("This location can't be deleted because a job is still using it as a source or destination.");
            }
            return;
        }
        // OnNew clears the id and the form first. LoadList() with no id then leaves nothing
        // selected.
        OnNew(sender, e);
        LoadList();
    }

    /// <summary>
    /// Checks the configured location with a short probe and shows the result on the spot:
    /// account registration and state for Weltalio Drive, folder access for Google Drive,
    /// host and login for FTP. Local folders are only checked for a path.
    /// </summary>
    private async void OnTest(object sender, RoutedEventArgs e)
    {
        if (KindBox.SelectedIndex == 3)
        {
            TestButton.IsEnabled = false;
            TestStatus.Text = "Testing…"; TestStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt2Brush");
            (bool ok, string message) weltalioResult;
            try { weltalioResult = await Task.Run(async () =>
            {
                try
                {
                    var info = await WeltalioDriveConnection.Client.RegisterAsync(
                        new RegisterMachineRequest(MachineFingerprint.GetMachineHash(), Environment.MachineName,
                            RuntimeInformation.OSDescription, AppSettings.ClientVersion), default);
                    var token = WeltalioDriveConnection.Token;
                    // This is appended when the token exists but can't write.
                    string restoresOnly = token != null && !token.CanWrite ? " · restores only (licence " + token.LicenseStatus + ")" : "";
                    var status = await WeltalioDriveConnection.StatusAsync(TimeSpan.Zero);
                    // A null status counts as able to back up, and the test passes on the
                    // registration result alone.
                    if (status != null && !ServiceStates.CanBackUp(status.ServiceState))
                        return (false, "⚠ " + info.CustomerName + ": " + (status.ServiceMessage ?? WeltalioDriveConnection.StateLabel(status)));
                    // Both conditions imply status is non-null, so status.ServiceMessage can't
                    // throw here.
                    string note = status?.ServiceState == 2 || status?.NextServiceChangeAt != null ? " · " + status.ServiceMessage : "";
                    return (true, $"✓ Connected · {info.CustomerName} · {Gb(info.FreeBytes)} free of {Gb(info.AllocatedBytes)}{restoresOnly}{note}");
                }
                catch (Exception ex) { return (false, "✗ " + FirstLine(ex.Message)); }
            }); }
            finally { TestButton.IsEnabled = true; }
            // The result is applied after the await, back on the UI thread.
            SetTest(weltalioResult.ok, weltalioResult.message);
            return;
        }
        if (KindBox.SelectedIndex == 1)
        {
            // A local folder needs no connection — only check that a path is entered.
            var folder = (FolderBox.Text ?? "").Trim();
            bool ok = !string.IsNullOrWhiteSpace(folder); // path entered
            SetTest(ok, ok ? "Local folder — no connection needed" : "Enter a folder path");
            return;
        }

        if (KindBox.SelectedIndex == 2)
        {
            if (string.IsNullOrEmpty(_editingCredentialRef))
            {
                SetTest(false, "Connect Google Drive first");
                return;
            }
            var driveFolder = (DriveFolderBox.Text ?? "").Trim();
            // The secret is read on the UI thread and captured, so the worker below touches no
            // controls.
            string refreshToken = CredentialStore.Get(_editingCredentialRef);
            // The root is "/" and the folder travels in ConfigJson. The result message treats
            // Exists("/") as the backup folder.
            var driveLoc = new StorageLocation
            {
                Kind = StorageKind.GoogleDrive,
                Root = "/",
                ConfigJson = JsonSerializer.Serialize(new { folder = driveFolder, scope = "drive.file", authmode = "oauth" })
            };
            TestButton.IsEnabled = false;
            TestStatus.Text = "Testing…"; TestStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt2Brush");
            (bool ok, string message) driveResult;
            try { driveResult = await Task.Run(() =>
            {
                try
                {
                    using var provider = StorageProviderFactory.Create(driveLoc, refreshToken);
                    bool exists = provider.Exists("/");
                    return (true, exists ? "✓ Connected · backup folder found" : "✓ Connected · backup folder will be created");
                }
                catch (Exception ex) { return (false, "✗ " + FirstLine(ex.Message)); }
            }); }
            finally { TestButton.IsEnabled = true; }
            SetTest(driveResult.ok, driveResult.message);
            return;
        }

        if (string.IsNullOrWhiteSpace(HostBox.Text))
        {
            SetTest(false, "Enter a host");
            return;
        }
        // This check runs before a test, so a stored reference whose secret can't be read is
        // reported instead of logging in with an empty password.
        if (SecretIsBroken())
        {
            SetTest(false, "The saved password for this location can't be read — type it again and press Save location.");
            return;
        }

        // The location is built from the controls here, on the UI thread, before the worker thread
        // runs.
        StorageLocation loc = BuildFtpLocation(out string root);
        string secret = ResolveSecretForTest();

        TestButton.IsEnabled = false;
        TestStatus.Text = "Testing…"; TestStatus.Foreground = (System.Windows.Media.Brush)FindResource("Txt2Brush");
        (bool ok, string message) ftpResult;
        try { ftpResult = await Task.Run(() =>
        {
            try
            {
                using var provider = StorageProviderFactory.Create(loc, secret);
                bool exists = provider.Exists(root);
                return (true, exists ? "✓ Connected · base folder found" : "✓ Connected · base folder will be created");
            }
            catch (Exception ex) { return (false, "✗ " + FirstLine(ex.Message)); }
        }); }
        finally { TestButton.IsEnabled = true; }
        SetTest(ftpResult.ok, ftpResult.message);
    }

    private StorageLocation BuildFtpLocation(out string root)
    {
        root = string.IsNullOrWhiteSpace(RootBox.Text) ? "/" : RootBox.Text.Trim();
        // The dictionary holds validateAnyCert as text, but it is serialized here as a JSON
        // boolean.
        var cfg = new Dictionary<string, string> { ["encryption"] = SelectedEncryption(), ["validateAnyCert"] = ValidateCertBox.IsChecked == true ? "false" : "true" };
        return new StorageLocation
        {
            Kind = StorageKind.Ftp,
            Host = (HostBox.Text ?? "").Trim(),
            Port = int.TryParse(PortBox.Text?.Trim(), out var p) ? p : 21,
            Username = (UserBox.Text ?? "").Trim(),
            Root = root,
            ConfigJson = JsonSerializer.Serialize(new { encryption = cfg["encryption"], validateAnyCert = cfg["validateAnyCert"] == "true" })
        };
    }

    /// <summary>Secret to use for a test: a newly typed password wins, otherwise the stored one.</summary>
    private string ResolveSecretForTest()
    {
        string typed = PassBox.Password ?? "";
        if (!string.IsNullOrEmpty(typed)) return typed;
        if (!string.IsNullOrEmpty(_editingCredentialRef))
            return CredentialStore.Get(_editingCredentialRef);
        // Neither a typed nor a stored password is present, and callers receive null.
        return null;
    }

    /// <summary>
    /// True when this location already has a saved password reference whose secret can't
    /// be read back, so a test would log in without a password.
    /// </summary>
    private bool SecretIsBroken()
    {
        // A typed password is used as is, so an unreadable stored one doesn't matter.
        if (!string.IsNullOrEmpty(PassBox.Password)) return false; // typing gets a fresh one first
        if (string.IsNullOrEmpty(_editingCredentialRef)) return false; // nothing saved yet — a brand-new location may start passwordless
        return string.IsNullOrEmpty(CredentialStore.Get(_editingCredentialRef));
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private string SelectedEncryption() => (EncBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Auto";

    private static void SelectComboByContent(ComboBox combo, string value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem ci && string.Equals(ci.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = ci;
                return;
            }
        }
        // An unknown value selects the first item, which is "Auto" in EncBox.
        combo.SelectedIndex = 0;
    }

    private static bool IsLocalProvider(string? providerId)
        => string.Equals(providerId, "files", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(providerId, "local", StringComparison.OrdinalIgnoreCase);

    private static bool IsWeltalioProvider(string? providerId)
        => string.Equals(providerId, "datomidrive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "87 GB" style size: below a gigabyte in whole MB, otherwise in GB with up to two decimals.
    /// </summary>
    private static string Gb(long bytes)
    {
        // Below 1 GiB the size is shown in whole MiB. For example, 524,288,000 bytes gives "500
        // MB", exactly 1,073,741,824 gives "1 GB", and 1,610,612,736 gives "1.5 GB".
        if (bytes < 1L << 30)
            return $"{bytes / (double)(1 << 20):0} MB";
        return $"{bytes / (double)(1L << 30):0.##} GB";
    }

    private static bool IsDriveProvider(string? providerId)
        => string.Equals(providerId, "gdrive", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(providerId, "googledrive", StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> ParseConfig(string? json)
    {
        // Keys match without regard to case, so "Host" and "host" are the same key.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Invalid JSON or a non-object root yields an empty dictionary, and callers fall back to
        // their defaults.
        if (string.IsNullOrWhiteSpace(json)) return dict;
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
                dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.GetRawText();
        }
        catch { /* not valid JSON — ignore */ }
        return dict;
    }

    private static string Summarize(string? providerId, string? configJson)
    {
        var cfg = ParseConfig(configJson);
        if (IsLocalProvider(providerId))
            return "local · " + cfg.GetValueOrDefault("path", "");
        if (IsWeltalioProvider(providerId))
        {
            var repo = cfg.GetValueOrDefault("repositoryRoot", "");
            // Account state, which is what the step and the row need to agree with.
            var info = WeltalioDriveConnection.LastInfo;
            // Example: repositoryRoot "VelocityBackups" gives "Weltalio Drive · /VelocityBackups",
            // plus the state label once LastInfo is known. That dependency is why
            // RefreshWeltalioStateAsync reloads the list.
            return $"Weltalio Drive" + (string.IsNullOrWhiteSpace(repo) ? "" : $" · /{repo}")
                 + (info == null ? "" : $" · {WeltalioDriveConnection.StateLabel(info)}");
        }
        if (IsDriveProvider(providerId))
        {
            var account = cfg.GetValueOrDefault("account", "");
            var prefix = string.IsNullOrEmpty(account) ? "" : account + " · ";
            var folder = cfg.GetValueOrDefault("folder", "");
            // An empty folder is shown as "My Drive (all folders)".
            return "drive · " + prefix + (string.IsNullOrWhiteSpace(folder) ? "My Drive (all folders)" : folder);
        }
        var user = cfg.GetValueOrDefault("user", "");
        var up = string.IsNullOrEmpty(user) ? "" : user + "@";
        // Example: user "backup", host "nas", port 21, root "/" gives "ftp · backup@nas:21/".
        return $"ftp · {up}{cfg.GetValueOrDefault("host", "")}:{cfg.GetValueOrDefault("port", "21")}{cfg.GetValueOrDefault("root", "/")}";
    }

    private void UpdateDeleteState() => DeleteButton.IsEnabled = _editingId > 0;

    private void SetTest(bool? ok, string msg)
    {
        TestStatus.Text = msg;
        // A null result shows the neutral colour used for "Not tested".
        var brushKey = ok == false ? "OrangeBrush" : (ok == true ? "GreenBrush" : "Txt3Brush");
        TestStatus.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
    }

    private static string FirstLine(string? s)
    {
        // Null or empty gives "Failed". Only the first line is kept, and anything over 80
        // characters is cut to 80 plus "…".
        if (string.IsNullOrEmpty(s)) return "Failed";
        int nl = s.IndexOf('\n');
        var one = nl >= 0 ? s[..nl] : s;
        return one.Length > 80 ? one[..80] + "…" : one;
    }

    private static void Warn(string msg) => ThemedMessageBox.Show(msg, "Storage locations", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void OnClose(object sender, RoutedEventArgs e) => Close(true);

    private void OnUseLocation(object sender, RoutedEventArgs e)
    {
        // Picking uses the list selection, not the form, so an unsaved new location can't be
        // picked.
        if (LocationsList.SelectedItem is StorageLocationListItem item)
        {
            // A backup job pointed at a location whose account can't save would finish "skipped",
            // so a write-disabled account is confirmed here, while the choice can still change.
            var info = IsWeltalioProvider(item.ProviderId) ? WeltalioDriveConnection.LastInfo : null;
            if (info != null && !Weltalio.Drive.Contracts.ServiceStates.CanBackUp(info.ServiceState))
            {
                var go = ThemedMessageBox.Show(
                    (info.ServiceMessage ?? "Backups to Weltalio Drive are paused.") +
                    "\n\nBackup jobs on this location are skipped until backups resume" +
                    (Weltalio.Drive.Contracts.ServiceStates.CanRestore(info.ServiceState) ? "; restores from it still work." :
                        ", and restores are not possible while it is off.") +
                    "\n\nUse it anyway?",
                    "Weltalio Drive", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (go != MessageBoxResult.Yes) return;
            }
            // This is the only place PickedEndpointId is set. Every other way out leaves it null.
            PickedEndpointId = item.Id;
            Close(true);
        }
        else
            Warn("Select a location from the list first, or add a new one and save it.");
    }
}
