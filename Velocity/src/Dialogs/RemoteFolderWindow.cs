namespace Velocity.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Velocity.Engine;

    public partial class RemoteFolderWindow : Window
    {
        private readonly StorageLocation _loc;
        private readonly string _secret;
        private IStorageProvider? _provider;
        private readonly object _providerLock = new object();
        private bool _closed;
        private bool _listing;
        private string _current = "/";
        private bool _homeResolved;

        // Pick mode: which file types the caller will accept. Empty
        // → classic folder-pick. Non-empty → restore picker, where the
        // user may descend into sub-folders and must select a backup
        // file ending in one of these extensions; its path is returned.
        private readonly string[] _pickExts;

        /// <summary>The chosen remote folder path (null if cancelled).</summary>
        public string? SelectedPath { get; private set; }

        /// <summary>File-pick mode: the chosen backup file's path (null if cancelled).</summary>
        public string? SelectedFilePath { get; private set; }

        private bool PickMode => _pickExts.Length > 0;
        private string ExtLabel => string.Join("/", _pickExts);

        /// <summary>Lets the user browse and choose a folder on their storage
        /// account. <paramref name="startPath"/> is the current setting (null →
        /// start at the account root).</summary>
        public RemoteFolderWindow(StorageLocation loc, string secret, string? startPath)
            : this(loc, secret, startPath, null) { }

        /// <summary>
        /// Folder-browse or, when <paramref name="pickFileExtensions"/> is
        /// provided, file-pick for the restore flow — identical folder chrome,
        /// just with matching files in the listing.
        /// </summary>
        public RemoteFolderWindow(StorageLocation loc, string secret,
                                  string? startPath, string? pickFileExtensions)
        {
            InitializeComponent();
            _loc = loc;
            _secret = secret;
            _pickExts = ParseExtensions(pickFileExtensions);
            // A null or blank start path begins at the root, which may then become the FTP home.
            _current = string.IsNullOrWhiteSpace(startPath) ? "/" : startPath!;
            if (PickMode)
            {
                Title = "Choose a backup to restore";
                UseButton.Content = "Restore this file";
            }
            // Listing starts only once the window is shown, so the constructor returns without
            // touching storage.
            Loaded += (_, _) => Navigate(_current);
        }

        /// <summary>Normalize a list of extensions (with or without the
        /// leading dot) to distinct lower-case ".ext"-shaped entries.</summary>
        private static string[] ParseExtensions(string? spec)
        {
            if (string.IsNullOrWhiteSpace(spec))
                return Array.Empty<string>();
            // Commas, semicolons, pipes and spaces all separate entries. Lower-casing happens
            // before Distinct, so "ZIP;.zip 7z" yields ".zip" and ".7z".
            return spec.Split(new[] { ',', ';', '|', ' ' },
                              StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.StartsWith(".") ? x : "." + x)
                .Select(x => x.ToLowerInvariant())
                .Distinct().ToArray();
        }

        /// <summary>
        /// Matching ignores case, so ".zip" accepts "Daily.ZIP".
        /// </summary>
        private bool MatchesPick(string name) =>
            _pickExts.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));

        // ---- navigation (off the UI thread; storage I/O can be slow) ----

        private async void Navigate(string path)
        {
            SetBusy(true, "Loading…");
            // ListFolders runs on the thread pool. SetBusy has already disabled the list and Up,
            // so neither can start a second listing meanwhile.
            var result = await Task.Run(() => ListFolders(path));

            if (result.Ok)
            {
                // _current changes only on success. After a failure the previous folder, its
                // listing and PathText stay as they were, and Use returns that folder.
                _current = result.Resolved!;
                PathText.Text = _current;
                FolderList.ItemsSource = result.Items;
                if (PickMode)
                {
                    // Items holds folders followed by matching files, and FolderCount counts
                    // folders only. For 3 folders and 2 backups, Items.Count is 5 and fileCount is 2.
                    int fileCount = result.Items.Count - result.FolderCount;
                    StatusText.Text = fileCount > 0
                        ? $"{result.FolderCount} folder(s), {fileCount} backup file(s) — pick one to restore."
                        : $"{result.FolderCount} folder(s), no {ExtLabel} here — open a folder to find your backup.";
                }
                else if (result.FolderCount > 0)
                    StatusText.Text = $"{result.FolderCount} folder(s)";
                else if (result.Total > 0)
                    StatusText.Text = $"Only files here ({result.Total}) — you can still use this folder.";
                else
                    StatusText.Text = "Empty — you can still use this folder.";
            }
            else
            {
                StatusText.Text = result.Message;
            }
            SetBusy(false, null);
        }

        private ListResult ListFolders(string path)
        {
            try
            {
                // The provider is created lazily on the worker thread and reused by every later
                // navigation. OnClosed disposes it, or this listing does if the dialog closed meanwhile.
                lock (_providerLock)
                {
                    if (_closed) throw new ObjectDisposedException(nameof(RemoteFolderWindow));
                    _listing = true;
                }
                _provider ??= StorageProviderFactory.Create(_loc, _secret);
                string target = string.IsNullOrWhiteSpace(path) ? "/" : path;

                // Once per dialog, when starting at "/" on an FTP account,
                // start in the server's working directory instead.
                if (!_homeResolved)
                {
                    // The flag is set before the lookup, so a failed or empty working-directory
                    // query is never retried. Later navigations to "/" reach the real root. A
                    // non-root start path skips the home lookup for good.
                    _homeResolved = true;
                    if (target == "/" && _provider is FtpStorageProvider fp)
                    {
                        string? home = fp.GetWorkingDirectory();
                        if (!string.IsNullOrWhiteSpace(home))
                            target = home!;
                    }
                }

                // Total counts every non-hidden entry, files included. It drives the "Only files
                // here" message in folder mode.
                var raw = _provider.List(target, recursive: false).ToList();
                // Folders first (the pickable container), sorted by name.
                var entries = raw
                    .Where(e => e.IsDirectory && e.Name != "." && e.Name != "..")
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(e => new RemoteFolderEntry
                    {
                        Name = e.Name,
                        Path = e.Path,
                        IsFile = false,
                    })
                    .ToList();
                // This is counted before any files are appended, so it stays a folder-only count.
                int folderCount = entries.Count;

                // Then — in pick mode only — the backup files the caller
                // accepts, so the restore picker can show them.
                if (PickMode)
                {
                    entries.AddRange(raw
                        .Where(e => !e.IsDirectory && MatchesPick(e.Name))
                        .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(e => new RemoteFolderEntry
                        {
                            Name = e.Name,
                            Path = e.Path,
                            IsFile = true,
                        }));
                }

                return new ListResult
                {
                    Ok = true,
                    Items = entries,
                    Total = raw.Count,
                    FolderCount = folderCount,
                    Resolved = target
                };
            }
            catch (Exception ex)
            {
                // Only the first line of the error is shown, cut to fit the status line. Resolved
                // and Items are not read by Navigate on failure.
                return new ListResult { Ok = false, Message = "✗ " + FirstLine(ex.Message), Items = new System.Collections.Generic.List<RemoteFolderEntry>(), Resolved = path };
            }
            finally
            {
                lock (_providerLock)
                {
                    _listing = false;
                    if (_closed)
                    {
                        try { _provider?.Dispose(); } catch { }
                        _provider = null;
                    }
                }
            }
        }

        private sealed class ListResult
        {
            public bool Ok;
            public int Total;
            public int FolderCount;
            public string Message = "";
            public List<RemoteFolderEntry> Items = new List<RemoteFolderEntry>();
            public string? Resolved = "/";
        }

        // ---- UI events ----

        private void OnUp(object sender, RoutedEventArgs e)
        {
            // Up does nothing until the first listing has created a provider.
            if (_provider == null) return;
            // An empty parent, as at the top level, maps to the root.
            string parent = _provider.GetDirectoryName(_current);
            Navigate(string.IsNullOrEmpty(parent) ? "/" : parent);
        }

        private void OnFolderActivated(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected, e.g. on blank list space, is ignored.
            if (FolderList.SelectedItem is not RemoteFolderEntry entry) return;
            if (entry.IsFile)
            {
                // Pick mode only (files are hidden otherwise): choose and
                // close, like Windows "open a file".
                if (PickMode)
                    PickFile(entry);
            }
            else
                Navigate(entry.Path);
        }

        private void OnUse(object sender, RoutedEventArgs e)
        {
            if (PickMode)
            {
                // Restore picker: only selecting an actual backup file works.
                if (FolderList.SelectedItem is RemoteFolderEntry entry && entry.IsFile)
                    PickFile(entry);
                else
                    StatusText.Text = "Select a backup file from the list first.";
            }
            else
            {
                // This is the last successfully listed folder, which may be the FTP home rather
                // than "/".
                SelectedPath = _current; // the folder we're sitting in
                DialogResult = true;
                Close();
            }
        }

        private void PickFile(RemoteFolderEntry entry)
        {
            SelectedFilePath = entry.Path;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Dispose errors are swallowed so closing the dialog never throws. Clearing the field
            // stops any later use of the disposed provider.
            lock (_providerLock)
            {
                _closed = true;
                if (!_listing)
                {
                    try { _provider?.Dispose(); } catch { }
                    _provider = null;
                }
            }
        }

        private void SetBusy(bool busy, string? status)
        {
            UpButton.IsEnabled = !busy;
            FolderList.IsEnabled = !busy;
            if (status != null) StatusText.Text = status;
        }

        private static string FirstLine(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "Failed";
            int nl = s.IndexOf('\n');
            string line = nl >= 0 ? s[..nl] : s;
            // A 120-character first line becomes its first 90 characters plus "…".
            return line.Length > 90 ? line[..90] + "…" : line;
        }
    }
}
