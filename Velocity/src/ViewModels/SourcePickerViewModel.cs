using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Velocity.Mvvm;
using Velocity.Models;
using Velocity.Services;

namespace Velocity.ViewModels;

/// <summary>
/// Backs the Source panel. Two modes: a database job (engine/connection matrix)
/// or a files-and-folders job (tree + wildcard filters).
/// </summary>
public class SourcePickerViewModel : ObservableObject
{
    public ObservableCollection<DatabaseEngine> Engines { get; }
    public ObservableCollection<DbAuthMode> AuthModes { get; }

    private SourceKind _sourceKind;
    private DatabaseEngine _selectedEngine;
    private DbAuthMode _selectedAuthMode;
    private string _host;
    private string _port;
    private string _instance;
    private string _username = string.Empty;
    private string _selectedBackupType;
    private bool _useCompression = true;
    private bool _selectAllDatabases;
    private ConnectionTestState _testState;
    private string _testMessage = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>Database names to pre-check once a test returns.</summary>
    public System.Collections.Generic.HashSet<string> Preselect { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared whenever a connection field, the engine or the auth mode changes, unless a test is
    /// running.
    /// </summary>
    public ObservableCollection<DbChoice> Databases { get; } = new();

    public SourcePickerViewModel()
    {
        // Lists every enum value in declaration order.
        Engines = new ObservableCollection<DatabaseEngine>(Enum.GetValues<DatabaseEngine>());
        AuthModes = new ObservableCollection<DbAuthMode>(Enum.GetValues<DbAuthMode>());
        BackupTypes = new ObservableCollection<string> { "Full", "Differential", "Transaction Log", "Copy-Only" };
        // The default is a local SQL Server instance on port 1433 with Windows authentication.
        _selectedEngine = DatabaseEngine.SqlServer;
        _selectedAuthMode = DbAuthMode.WindowsIntegrated;
        _selectedBackupType = "Full";
        _host = "localhost";
        _port = "1433";
        _instance = "SQLEXPRESS";

        // ResetTest and RunTestConnection call RaiseCanExecuteChanged so the button follows Host
        // and the test state.
        TestConnectionCommand = new RelayCommand(_ => RunTestConnection(), _ => CanTest());
        SeedFileTree();
    }

    public SourceKind SourceKind
    {
        get => _sourceKind;
        set
        {
            if (SetProperty(ref _sourceKind, value))
            {
                OnPropertyChanged(nameof(IsDatabaseMode));
                OnPropertyChanged(nameof(IsFilesMode));
            }
        }
    }

    // RadioButton binding uses TwoWay, so the setter uses check-when-true.
    public bool IsDatabaseMode { get => SourceKind == SourceKind.Database; set { if (value) SourceKind = SourceKind.Database; } }
    public bool IsFilesMode { get => SourceKind == SourceKind.FilesAndFolders; set { if (value) SourceKind = SourceKind.FilesAndFolders; } }

    public DatabaseEngine SelectedEngine
    {
        get => _selectedEngine;
        set
        {
            // A new engine changes which fields are shown and invalidates the last test result.
            if (SetProperty(ref _selectedEngine, value))
            {
                OnPropertyChanged(nameof(ShowsInstance));
                OnPropertyChanged(nameof(ShowsPort));
                OnPropertyChanged(nameof(IsSqlServer));
                ResetTest();
            }
        }
    }

    public DbAuthMode SelectedAuthMode
    {
        get => _selectedAuthMode;
        set
        {
            if (SetProperty(ref _selectedAuthMode, value))
            {
                OnPropertyChanged(nameof(RequiresCredentials));
                ResetTest();
            }
        }
    }

    public bool ShowsInstance => SelectedEngine == DatabaseEngine.SqlServer;
    /// <summary>
    /// The port is hidden only for Sqlite. The instance is shown only for SQL Server.
    /// </summary>
    public bool ShowsPort => SelectedEngine != DatabaseEngine.Sqlite;
    public bool RequiresCredentials => SelectedAuthMode == DbAuthMode.UsernamePassword;
    public bool IsSqlServer => SelectedEngine == DatabaseEngine.SqlServer;

    /// <summary>
    /// Any edit to these fields discards the previous test result and database list.
    /// </summary>
    public string Host { get => _host; set { if (SetProperty(ref _host, value)) ResetTest(); } }
    public string Port { get => _port; set { if (SetProperty(ref _port, value)) ResetTest(); } }
    public string Instance { get => _instance; set { if (SetProperty(ref _instance, value)) ResetTest(); } }
    public string Username { get => _username; set { if (SetProperty(ref _username, value)) ResetTest(); } }

    public ObservableCollection<string> BackupTypes { get; }
    public string SelectedBackupType { get => _selectedBackupType; set => SetProperty(ref _selectedBackupType, value); }
    public bool UseCompression { get => _useCompression; set => SetProperty(ref _useCompression, value); }

    public bool SelectAllDatabases
    {
        get => _selectAllDatabases;
        set { if (SetProperty(ref _selectAllDatabases, value)) OnPropertyChanged(nameof(IndividualDbEnabled)); }
    }

    public bool IndividualDbEnabled => !SelectAllDatabases;

    /// <summary>
    /// A new list is built on each read, so it is a snapshot.
    /// </summary>
    public IReadOnlyList<string> CheckedDatabaseNames =>
        Databases.Where(d => d.IsChecked).Select(d => d.Name).ToList();

    public ConnectionTestState TestState
    {
        get => _testState;
        private set
        {
            if (SetProperty(ref _testState, value))
            {
                OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(IsTesting));
                OnPropertyChanged(nameof(IsSuccess)); OnPropertyChanged(nameof(IsFailed));
            }
        }
    }

    public bool IsIdle => TestState == ConnectionTestState.Idle;
    public bool IsTesting => TestState == ConnectionTestState.Testing;
    public bool IsSuccess => TestState == ConnectionTestState.Success;
    public bool IsFailed => TestState == ConnectionTestState.Failed;
    public string TestMessage { get => _testMessage; private set => SetProperty(ref _testMessage, value); }

    public RelayCommand TestConnectionCommand { get; }

    /// <summary>
    /// An empty host is allowed only for Sqlite. No second test can start while one runs.
    /// </summary>
    private bool CanTest()
    {
        if (TestState == ConnectionTestState.Testing) return false;
        if (string.IsNullOrWhiteSpace(Host) && SelectedEngine != DatabaseEngine.Sqlite) return false;
        return true;
    }

    /// <summary>
    /// While a test runs, its state and results are left alone so the outcome is not wiped. The
    /// command is still refreshed, because Host may now be blank.
    /// </summary>
    private void ResetTest()
    {
        if (TestState != ConnectionTestState.Testing)
        {
            TestState = ConnectionTestState.Idle;
            TestMessage = string.Empty;
            Databases.Clear();
        }
        TestConnectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Build the engine config for the current connection fields.</summary>
    private System.Collections.Generic.Dictionary<string, string> BuildConfig() => new()
    {
        ["engine"] = SelectedEngine.ToString(),
        ["host"] = Host ?? "",
        ["port"] = Port ?? "",
        ["instance"] = ShowsInstance ? (Instance ?? "") : "",
        ["auth"] = SelectedAuthMode.ToString(),
        ["username"] = Username ?? ""
    };

    /// <summary>
    /// Nothing can await this method, so every failure from the background work is caught below. A
    /// failure before the try would be unhandled.
    /// </summary>
    private async void RunTestConnection()
    {
        // Only SQL Server has a live test. Other engines report Failed at once and leave Databases
        // untouched.
        if (SelectedEngine != DatabaseEngine.SqlServer)
        {
            TestState = ConnectionTestState.Failed;
            TestMessage = $"Live test for {SelectedEngine} is coming soon · SQL Server is supported now";
            return;
        }

        TestState = ConnectionTestState.Testing;
        TestMessage = "Connecting to server…";
        Databases.Clear();
        TestConnectionCommand.RaiseCanExecuteChanged();                 // disable the button while testing

        // The fields and password are captured on the UI thread before Task.Run. Edits made during
        // the test do not affect it.
        var cfg = BuildConfig();
        string pwd = Password ?? "";

        try
        {
            // Discover user databases AND how much was last backed up for each, off the UI thread.
            var found = await Task.Run(() =>
            {
                var infos = SqlServerProbe.ListDatabasesWithSize(SqlServerProbe.Build(cfg, pwd, "master"));
                var rows = new List<(SqlServerProbe.DatabaseInfo, long lastArchiveBytes)>(infos.Count);
                foreach (var i in infos)
                {
                    long last = 0;
                    // Any failure reading one archive counts as 0, meaning never backed up, and
                    // does not fail the test.
                    try { last = BundleInspector.NewestArchiveFor(i.Name)?.Item2 ?? 0; } catch { }
                    rows.Add((i, last));
                }
                return rows;
            });

            // After the await this runs on the UI thread's context, so the bound collection can be
            // changed here.
            TestState = ConnectionTestState.Success;
            TestMessage = $"Connected · {found.Count} database(s) found";
            foreach (var (info, last) in found) Databases.Add(new DbChoice(info.Name, info.AllocatedBytes, last));


            // An empty Preselect leaves every database unchecked. Otherwise exactly the listed
            // names are checked, ignoring case, and all others are unchecked.
            if (Preselect.Count > 0)
            {
                foreach (var d in Databases) d.IsChecked = Preselect.Contains(d.Name);
            }
        }
        catch (Exception ex)
        {
            TestState = ConnectionTestState.Failed;
            TestMessage = Shorten(ex.Message);
        }
        finally
        {
            // Runs on success and failure, so the button always leaves the disabled testing state.
            TestConnectionCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Keep a detailed SQL failure to one readable line (verbose errors are for logs).</summary>
    private static string Shorten(string message)
    {
        // Keeps the first line, trimmed and capped at 200 characters plus "…", so a 250-character
        // line shows 200. A message that starts with a newline keeps all its lines.
        if (string.IsNullOrWhiteSpace(message)) return "Connection failed";
        int nl = message.IndexOf('\n');
        if (nl > 0) message = message[..nl];
        message = message.Trim();
        return message.Length <= 200 ? message : message[..200] + "…";
    }

    // Files & Folders options
    private bool _useVss = true, _useCbt;
    private string _includeFilter = "*.*";
    private string _excludeFilter = "*.tmp; *.log";

    public bool UseVss { get => _useVss; set => SetProperty(ref _useVss, value); }
    public bool UseCbt { get => _useCbt; set => SetProperty(ref _useCbt, value); }
    public string IncludeFilter { get => _includeFilter; set => SetProperty(ref _includeFilter, value); }
    public string ExcludeFilter { get => _excludeFilter; set => SetProperty(ref _excludeFilter, value); }

    public ObservableCollection<FileNode> FileNodes { get; } = new();

    /// <summary>
    /// A fixed sample tree; nothing is read from disk.
    /// </summary>
    private void SeedFileTree()
    {
        var c = new FileNode(@"C:\", isDirectory: true) { IsExpanded = true };
        var appData = new FileNode("AppData", isDirectory: true) { IsExpanded = true };
        appData.Children.Add(new FileNode("config.json", false));
        appData.Children.Add(new FileNode("licenses.db", false));
        var logs = new FileNode("Logs", isDirectory: true);
        logs.Children.Add(new FileNode("service.log", false));
        logs.Children.Add(new FileNode("audit.log", false));
        c.Children.Add(appData);
        c.Children.Add(logs);
        c.Children.Add(new FileNode("ProgramData", isDirectory: true));

        var d = new FileNode(@"D:\", isDirectory: true);
        d.Children.Add(new FileNode("Backups", isDirectory: true));
        d.Children.Add(new FileNode("Media", isDirectory: true));

        FileNodes.Add(c);
        FileNodes.Add(d);
    }

    /// <summary>
    /// Files mode always passes. Database mode needs a host except for Sqlite. SQL Server also
    /// needs "all" or at least one checked database.
    /// </summary>
    public bool Validate()
    {
        if (IsDatabaseMode)
        {
            if (SelectedEngine != DatabaseEngine.Sqlite && string.IsNullOrWhiteSpace(Host)) return false;
            if (SelectedEngine == DatabaseEngine.SqlServer && !SelectAllDatabases && CheckedDatabaseNames.Count == 0) return false;
            return true;
        }
        return true;
    }
}

public class DbChoice : ObservableObject
{
    private bool _isChecked;

    /// <summary>
    /// Both sizes are 0, so SizeText is empty and LastArchiveText shows "—".
    /// </summary>
    public DbChoice(string name) : this(name, 0, 0) { }

    /// <param name="allocatedBytes">Server-reported allocated size.</param>
    /// <param name="lastArchiveBytes">Stored size of the newest archive for this database (0 = never backed up).</param>
    public DbChoice(string name, long allocatedBytes, long lastArchiveBytes)
    {
        Name = name;
        AllocatedBytes = allocatedBytes;
        LastArchiveBytes = lastArchiveBytes;
    }
    public string Name { get; }
    public long AllocatedBytes { get; }
    public long LastArchiveBytes { get; }
    public string SizeText => AllocatedBytes <= 0 ? "" : Human(AllocatedBytes);

    /// <summary>Stored size of this database's newest archive.</summary>
    public string LastArchiveText => LastArchiveBytes <= 0 ? "—" : Human(LastArchiveBytes);

    public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }

    private static string Human(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until under 1024 or TB is reached, so 1,572,864 gives "1.5 MB". Values
        // past 1024 TB stay in TB.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Plain bytes get thousands separators, so 1000 shows "1,000 B". Larger units show at most
        // one decimal.
        return i == 0 ? $"{bytes:n0} B" : $"{v:0.#} {u[i]}";
    }
}
