using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity.Dialogs
{
    /// <summary>
    /// Global system settings. Hosts its own header + save/cancel bar.
    /// </summary>
    public partial class SystemSettingsView : DialogControl
    {
        // Keys stored in the workspace settings.
        private const string K_SmtpSender = "email.sender";
        private const string K_SmtpHost   = "email.smtp.host";
        private const string K_SmtpPort   = "email.smtp.port";
        private const string K_SmtpUser   = "email.smtp.user";
        private const string K_SmtpPw     = "email.smtp.password";       // secret kept in CredentialStore
        private const string K_SmtpTls    = "email.smtp.tls";             // "true" / "false"
        private const string K_GdConfig   = "gdrive.client_secret_path";  // absolute path to client_secret.json (OAuth client)
        private const string K_BrandLogo  = "brand.logo";                  // absolute path to the user's logo image, "" = default
        private const string K_AppLock    = "security.app_lock_hash";
        private const string K_NetThrottle = "network.throttle_mbps";
        private const string K_StartWin   = "service.start_with_windows";
        private const string K_MinTray    = "ui.minimize_to_tray";
        private const string K_DelJobs    = "danger.confirm_delete_jobs";
        private const string K_PurgeLogs  = "danger.confirm_purge_logs";

        public SystemSettingsViewModel ViewModel { get; } = new();

        private bool _smtpPasswordChanged;
        private bool _appPasswordChanged;   // set to true when user types a new password
        private bool _startWithWindowsAtLoad; // the ViewModel value at load time — Save() only calls the SCM if the user actually changed it

        public SystemSettingsView()
        {
            InitializeComponent();
            DataContext = ViewModel;
            // This must run before the loads below, so a fresh install reads port 587 and TLS on
            // into the form.
            SeedEmailDefaultsIfAbsent(VelocityPaths.WorkspaceDb);
            ViewModel.Load(VelocityPaths.WorkspaceDb);

            // Seed the checkbox from the SCM itself rather than trusting the settings DB: the
            // service's actual start mode is the authoritative starting point.
            var startMode = WindowsServiceManager.GetStartMode();
            if (startMode.HasValue)
                ViewModel.StartWithWindows = startMode.Value == System.ServiceProcess.ServiceStartMode.Automatic;
            // Captured after the SCM seeding, so Save compares against the value the checkbox
            // actually showed. When GetStartMode returns null, the value loaded by the ViewModel
            // stands.
            _startWithWindowsAtLoad = ViewModel.StartWithWindows;

            // Worker concurrency — single digit box, numeric-only, clamped to 1..5.
            TxtMaxWorkers.MaxLength = 1;
            TxtMaxWorkers.Text = ClampWorkers(SettingsStore.Get(VelocityPaths.WorkspaceDb, "worker.max", "3")).ToString();
            // Each keystroke must parse as an integer. A "-" or a letter is rejected, and
            // MaxLength limits the box to one digit.
            TxtMaxWorkers.PreviewTextInput += (s, e) => e.Handled = !int.TryParse(e.Text, out _);
            // Pasted text does not raise PreviewTextInput, so this clamp on focus loss, and the
            // one again in Save, is what enforces the range. A typed "0" becomes 1 and a "9"
            // becomes 5.
            TxtMaxWorkers.LostFocus += (_, _) => TxtMaxWorkers.Text = ClampWorkers(TxtMaxWorkers.Text).ToString();

            // Restore confirmations
            ChkAllowPartialRestore.IsChecked = SettingsStore.GetBool(VelocityPaths.WorkspaceDb, "restore.allow_partial", false);
            TxtComplianceRetention.Text      = SettingsStore.Get(VelocityPaths.WorkspaceDb, "compliance.retention_days", "365");

            // Email — SMTP
            TxtSmtpSender.Text = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_SmtpSender, "");
            TxtSmtpHost.Text   = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_SmtpHost, "");
            TxtSmtpPort.Text   = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_SmtpPort, "587");
            TxtSmtpUser.Text   = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_SmtpUser, "");
            ChkSmtpTls.IsChecked = SettingsStore.GetBool(VelocityPaths.WorkspaceDb, K_SmtpTls, true);

            // Only check that a password exists; the secret itself is read when a test email
            // sends (see "OnTestEmail"). The masked placeholder below is visual only; Save()
            // never touches the credential while the field stays untouched.
            bool hasPw = false;
            // Any error from the credential store is treated as "no password set", so the dialog
            // still opens.
            try { hasPw = !string.IsNullOrEmpty(CredentialStore.Get(K_SmtpPw)); } catch { }
            if (hasPw) PwSmtp.Password = new string('•', 12);
            _smtpPasswordChanged = false;
            // The handler is attached only after the placeholder is set and the flag is reset,
            // because setting Password raises PasswordChanged; attached earlier, the twelve
            // bullets would count as a typed password and Save would store them as the SMTP
            // secret.
            PwSmtp.PasswordChanged += (_, _) => _smtpPasswordChanged = true;

            // OAuth client for Google Drive destinations.
            var gdConfig = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_GdConfig, "");
            TxtGdConfig.Text = string.IsNullOrEmpty(gdConfig) ? "Not configured — choose your OAuth client_secret.json" : gdConfig;
            TxtGdConfig.Foreground = string.IsNullOrEmpty(gdConfig) ? BrushFrom("Txt3Brush", Color.FromRgb(0x8A, 0x93, 0xA8)) : BrushFrom("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8));

            // Branding → Brand logo
            LoadBrandLogoPreview();

            // Security — app password
            _appPasswordChanged = false;
            PwAppPassword.PasswordChanged += (_, _) => _appPasswordChanged = true;
            PwAppPasswordConfirm.PasswordChanged += (_, _) => _appPasswordChanged = true;
            if (AppLock.IsSet())
            {
                PwAppPassword.ToolTip        = "A password is set. Leave blank to keep it, or type a new one to change it.";
                PwAppPasswordConfirm.ToolTip = PwAppPassword.ToolTip;
                // Add a "Turn off app lock" button below the confirm field
                TryAddDisableLockButton();
            }

            // Build the branding colour editor.
            BuildColorRows();
            // Build the performance mode + application colours section.
            BuildThemeSection();

            // Runs last, after every panel has been populated, so ShowTab(0) can hide all but
            // General.
            BuildTabs();

            // Fit the card to the available height so it never overflows the window; width is fixed at 720.
            Loaded += (_, _) =>
            {
                // The window's height minus 96 leaves room around the card. For example, a 600 px
                // window gives a 504 px card, a 900 px window caps it at 660, and with no window
                // the 760 fallback gives 664, which is also capped at 660.
                double avail = ((Window.GetWindow(this)?.ActualHeight) ?? 760) - 96;
                RootBorder.Width  = 720;
                // Taking the larger of MinHeight and the available space keeps the card from
                // shrinking below its minimum in a short window.
                RootBorder.Height = Math.Min(660, Math.Max(RootBorder.MinHeight, avail));
            };
        }

        // -- tabs ---------------------------------------------------------
        // The dialog is split into sections; only one section is visible at a time and the
        // strip of tabs across the top picks it.

        private readonly List<(Border Header, UIElement Panel)> _tabs = new();

        private void BuildTabs()
        {
            AddTab("General", PanelGeneral);
            AddTab("Restore", PanelRestore);
            AddTab("Email", PanelEmail);
            AddTab("Storage", PanelStorage);
            AddTab("Security", PanelSecurity);
            AddTab("Appearance", PanelAppearance);  // branding: colours, logo, performance mode
            AddTab("Maintenance", PanelDanger);      // destructive actions, last
            ShowTab(0);
        }

        private void AddTab(string text, UIElement panel)
        {
            var label = new TextBlock
            {
                Text = text,
                FontFamily = FontFrom("FontMono"),
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            var tab = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(13, 6, 13, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Child = label,
            };
            // The index is read before the Add, so each tab's click handler holds its own position
            // in _tabs.
            var index = _tabs.Count;
            tab.MouseLeftButtonUp += (_, _) => ShowTab(index);
            _tabs.Add((tab, panel));
            TabStrip.Children.Add(tab);
        }

        private void ShowTab(int index)
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                var (header, panel) = _tabs[i];
                // Hidden keeps every panel in layout, so the shared Grid cell is sized to the
                // tallest panel and the scroll extent stays the same whichever tab is showing.
                // Collapsed would resize it on each switch.
                panel.Visibility = (i == index) ? Visibility.Visible : Visibility.Hidden;
                StyleTab(header, i == index);
            }
        }

        private void StyleTab(Border header, bool active)
        {
            var label = (TextBlock)header.Child;
            if (active)
            {
                // An alpha of 34 out of 255 gives a fill of about 13% over the green accent. The
                // inactive fill uses an alpha of 10, about 4%.
                header.Background = new SolidColorBrush(Color.FromArgb(34, 0x04, 0x81, 0x7B));
                header.BorderBrush = BrushFrom("GreenBrush", Color.FromRgb(0x04, 0x81, 0x7B));
                header.BorderThickness = new Thickness(1);
                label.Foreground = BrushFrom("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8));
            }
            else
            {
                // Low-opacity fill + hairline border for inactive tabs.
                header.Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
                header.BorderBrush = BrushFrom("GlassLineBrush", Color.FromArgb(34, 255, 255, 255));
                header.BorderThickness = new Thickness(1);
                label.Foreground = BrushFrom("Txt3Brush", Color.FromRgb(0x8A, 0x93, 0xA8));
            }
        }

        // -- branding colours ---------------------------------------------

        private readonly Dictionary<string, (TextBox Box, Border Dot)> _colorRows = new();
        private readonly Dictionary<string, (TextBox Box, Border Dot)> _appColorRows = new();

        /// <summary>Builds one editable colour row per entry in <see cref="ThemeColors.Editable"/>: a swatch that shows the colour (click it for the palette), a label and the colour as a hex value, laid out two per line.</summary>
        private void BuildColorRows()
        {
            ColorRows.Children.Clear();
            _colorRows.Clear();

            var grid = new UniformGrid { Columns = 2 };
            ColorRows.Children.Add(grid);

            foreach (var (key, label, fallback) in ThemeColors.Editable)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 10, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var dot = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)FindResource("GlassLineBrush"),
                    Cursor = Cursors.Hand,
                    ToolTip = "Click to pick a colour",
                };
                Grid.SetColumn(dot, 0);

                var name = new TextBlock
                {
                    Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(9, 0, 9, 0), FontSize = 12,
                    Foreground = (Brush)FindResource("TxtBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(name, 1);

                // A missing key returns the fallback, and a null result is replaced by the
                // fallback, so the box never starts empty.
                var stored = SettingsStore.Get(VelocityPaths.WorkspaceDb, "theme.color." + key, fallback) ?? fallback;
                var box = new TextBox
                {
                    Text = stored, Width = 96,
                    Tag = key,
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    FontSize = 12,
                    Padding = new Thickness(8, 3, 8, 3),
                    MinHeight = 28,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                box.TextChanged += OnColorTextChanged;
                Grid.SetColumn(box, 2);

                dot.MouseLeftButtonUp += (_, _) => ShowPalette(box, dot);

                row.Children.Add(dot);
                row.Children.Add(name);
                row.Children.Add(box);
                grid.Children.Add(row);

                _colorRows[key] = (box, dot);
                PaintSwatch(key);
            }
        }

        /// <summary>A compact popover of the palette presets, anchored to the swatch; it closes when a colour is picked or on an outside click.</summary>
        private void ShowPalette(TextBox target, UIElement anchor)
        {
            // A new popup is created on each click. StaysOpen=false closes it on any click outside
            // it, and picking a chip closes it explicitly.
            var popup = new Popup
            {
                Placement = PlacementMode.Bottom,
                PlacementTarget = anchor,
                StaysOpen = false, AllowsTransparency = true,
            };

            var panel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF8)),
                BorderBrush = BrushFrom("GlassLineStrongBrush", Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 6, Opacity = 0.5 },
            };
            var grid = new UniformGrid { Columns = 8 };

            foreach (var c in PalettePresets)
            {
                var brush = new SolidColorBrush(ThemeColors.ToColor(c));
                brush.Freeze();
                var chip = new Border
                {
                    Width = 22, Height = 22, Margin = new Thickness(3), CornerRadius = new CornerRadius(5),
                    Background = brush, Cursor = Cursors.Hand,
                    BorderBrush = BrushFrom("GlassLineBrush", Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    ToolTip = c,
                };
                var picked = c;
                // Setting Text raises TextChanged, which repaints the swatch; for app-colour rows
                // it also runs the live preview.
                chip.MouseLeftButtonUp += (_, _) => { target.Text = picked; popup.IsOpen = false; };
                grid.Children.Add(chip);
            }

            panel.Child = grid;
            popup.Child = panel;
            popup.IsOpen = true;
        }

        private void OnColorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox box && box.Tag is string key)
                PaintSwatch(key);
        }

        /// <summary>Paints a colour row's swatch from its hex box.</summary>
        private void PaintSwatch(string key)
        {
            if (!_colorRows.TryGetValue(key, out var row)) return;
            var (box, dot) = row;
            var brush = new SolidColorBrush(ThemeColors.ToColor(box.Text));
            brush.Freeze();
            dot.Background = brush;
        }

        private void OnResetColors(object sender, RoutedEventArgs e)
        {
            foreach (var (key, _, fallback) in ThemeColors.Editable)
                if (_colorRows.TryGetValue(key, out var row)) row.Box.Text = fallback;
        }

        // -- theme & performance ------------------------------------------

        private string _previewMode = "light";

        /// <summary>
        /// Loads the performance mode and builds the application colour rows for the preview mode.
        /// </summary>
        private void BuildThemeSection()
        {
            _previewMode = "light";

            // perf.mode
            var mode = (SettingsStore.Get(VelocityPaths.WorkspaceDb, "perf.mode", "auto") ?? "auto").Trim().ToLowerInvariant();
            RbPerfOn.IsChecked  = mode == "on";
            RbPerfOff.IsChecked = mode == "off";
            RbPerfAuto.IsChecked = mode != "on" && mode != "off";

            // Live GPU capability readout for the Auto mode.
            try { PerfDiag.Text = "Detected: " + GraphicsCapability.Diagnostics; } catch { }

            BuildAppColorRows(_previewMode);
            UpdateAppColorsHeader();
        }

        private void UpdateAppColorsHeader()
        {
            if (AppColorsHeader != null)
                AppColorsHeader.Text = "APPLICATION COLOURS";
        }

        /// <summary>
        /// Builds one editable hex row per <see cref="ThemeColors.AppEntries"/> key for the
        /// given mode, laid out two per line.
        /// </summary>
        private void BuildAppColorRows(string mode)
        {
            AppColorRows.Children.Clear();
            _appColorRows.Clear();

            var grid = new UniformGrid { Columns = 2 };
            AppColorRows.Children.Add(grid);

            foreach (var (key, label) in ThemeColors.AppEntries)
            {
                var specRow = new Grid { Margin = new Thickness(0, 0, 10, 8) };
                specRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                specRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                specRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var dot = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)FindResource("GlassLineBrush"),
                    Cursor = Cursors.Hand,
                    ToolTip = "Click to pick a colour",
                };
                Grid.SetColumn(dot, 0);

                var name = new TextBlock
                {
                    Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(9, 0, 9, 0), FontSize = 12,
                    Foreground = (Brush)FindResource("TxtBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(name, 1);

                var box = new TextBox
                {
                    Text = ThemeColors.AppHex(mode, key), Width = 96,
                    Tag = key,
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                box.TextChanged += OnAppColorTextChanged;
                Grid.SetColumn(box, 2);

                dot.MouseLeftButtonUp += (_, _) => ShowPalette(box, dot);

                specRow.Children.Add(dot);
                specRow.Children.Add(name);
                specRow.Children.Add(box);
                grid.Children.Add(specRow);

                _appColorRows[key] = (box, dot);
                PaintAppSwatch(key);
            }
        }

        /// <summary>
        /// Live-preview wiring: every edit to an App-colour hex box repaints its swatch and
        /// re-applies the whole draft palette. Tag carries the palette key. Nothing is written
        /// to SettingsStore here — Save is what persists.
        /// </summary>
        private void OnAppColorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox box && box.Tag is string key)
                PaintAppSwatch(key);
            PreviewApply();
        }

        /// <summary>Repaints one App-colour row's swatch from its current text box value, without touching the live palette itself — that's PreviewApply's job.</summary>
        private void PaintAppSwatch(string key)
        {
            if (!_appColorRows.TryGetValue(key, out var row)) return;
            var brush = new SolidColorBrush(ThemeColors.ToColor(row.Box.Text));
            brush.Freeze();
            row.Dot.Background = brush;
        }

        /// <summary>
        /// Assembles every parseable hex box's current text as the draft overrides for
        /// <see cref="_previewMode"/> and applies it live. Skips anything that isn't a valid
        /// #RRGGBB/#AARRGGBB, so a half-typed value never previews garbage.
        /// </summary>
        private void PreviewApply()
        {
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, row) in _appColorRows)
            {
                var text = (row.Box.Text ?? "").Trim();
                if (IsValidHex(text)) overrides[key] = text;
            }
            // This writes to the process-wide resources on every keystroke. OnCancel undoes it by
            // reloading the persisted palette, and Save makes it permanent.
            try { ThemeColors.ApplyPalette(_previewMode, overrides); } catch { }
        }

        /// <summary>
        /// Resets every App-colour row back to the current mode's shipped defaults.
        /// </summary>
        private void OnResetAppColors(object sender, RoutedEventArgs e)
        {
            foreach (var (key, _) in ThemeColors.AppEntries)
                if (_appColorRows.TryGetValue(key, out var row))
                    row.Box.Text = ThemeColors.AppDefault(_previewMode, key);
        }

        // -- folder picker ------------------------------------------------

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select staging folder" };
            if (dlg.ShowDialog() == true) ViewModel.TempPath = dlg.FolderName;
        }

        // ---- Branding -----------------------------------------------------

        /// <summary>Picks the Google Drive OAuth client_secret.json and stores its path.</summary>
        private void OnChooseGdConfig(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Select Google Drive client_secret.json",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            var path = dlg.FileName;
            // Written at once rather than on Save, so Cancel does not undo a chosen client file.
            // The brand logo handlers behave the same way.
            SettingsStore.Set(VelocityPaths.WorkspaceDb, K_GdConfig, path);
            TxtGdConfig.Text = path;
            TxtGdConfig.Foreground = BrushFrom("TxtBrush", Color.FromRgb(0xEA, 0xEE, 0xF8));
        }

        /// <summary>Loads the saved brand-logo path into the preview, or falls back to the bundled default if none is set / the file's gone.</summary>
        private void LoadBrandLogoPreview()
        {
            var saved = SettingsStore.Get(VelocityPaths.WorkspaceDb, K_BrandLogo, "") ?? "";
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // The bytes are read into memory and decoded with OnLoad, so no handle stays
                    // open on the file. OnChooseBrandLogo can then delete or overwrite
                    // brand-logo.* while the preview is showing.
                    bmp.StreamSource = new MemoryStream(File.ReadAllBytes(saved));
                    bmp.EndInit();
                    bmp.Freeze();
                    BrandLogoPreview.Source       = bmp;
                    BrandLogoPreview.Visibility   = Visibility.Visible;
                    BrandLogoPreviewHint.Visibility = Visibility.Collapsed;
                    BrandLogoName.Text            = Path.GetFileName(saved);
                    BtnResetBrandLogo.IsEnabled   = true;
                    return;
                }
                catch { /* unreadable/corrupt file → fall through to default */ }
            }
            BrandLogoPreview.Source          = null;
            BrandLogoPreview.Visibility      = Visibility.Collapsed;
            BrandLogoPreviewHint.Visibility  = Visibility.Visible;
            BrandLogoName.Text                = "Using the default logo";
            BtnResetBrandLogo.IsEnabled       = false;
        }

        /// <summary>Copies the chosen image next to the workspace DB, replacing any previous brand-logo.* file, then refreshes the preview.</summary>
        private void OnChooseBrandLogo(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Choose a brand logo",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.ico)|*.png;*.jpg;*.jpeg;*.bmp;*.ico|All files (*.*)|*.*",
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                string src    = dlg.FileName;
                string dir    = Path.GetDirectoryName(VelocityPaths.WorkspaceDb) ?? "";
                Directory.CreateDirectory(dir);
                string ext    = Path.GetExtension(src);
                // The copy keeps the source's extension. For example, "logo.JPG" becomes
                // "brand-logo.JPG" beside the workspace DB, and a file without an extension
                // becomes "brand-logo.png".
                string target = Path.Combine(dir, "brand-logo" + (string.IsNullOrEmpty(ext) ? ".png" : ext));

                // Remove any previous brand-logo.* (different ext → would leave a stale file).
                foreach (var old in Directory.EnumerateFiles(dir, "brand-logo.*"))
                {
                    // Every other brand-logo.* file is deleted; the target itself is skipped
                    // because the copy below overwrites it. A failed delete is ignored and does
                    // not stop the copy.
                    try { if (!string.Equals(old, target, StringComparison.OrdinalIgnoreCase)) File.Delete(old); } catch { }
                }

                File.Copy(src, target, overwrite: true);
                SettingsStore.Set(VelocityPaths.WorkspaceDb, K_BrandLogo, target);
                LoadBrandLogoPreview();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Couldn't use that image:\n\n{ex.Message}", "Brand logo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Clears the custom logo (the key + the copied file) so the bundled default shows again.</summary>
        private void OnResetBrandLogo(object sender, RoutedEventArgs e)
        {
            // The key is cleared first, so the preview falls back to the default even if the file
            // deletes below fail.
            SettingsStore.Set(VelocityPaths.WorkspaceDb, K_BrandLogo, "");
            try
            {
                var dir = Path.GetDirectoryName(VelocityPaths.WorkspaceDb) ?? "";
                foreach (var f in Directory.EnumerateFiles(dir, "brand-logo.*"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
            LoadBrandLogoPreview();
        }

        // ---- Danger zone --------------------------------------------------

        /// <summary>
        /// Delete ALL jobs from the registry. Destructive — requires confirmation.
        /// </summary>
        private void OnDeleteAllJobs(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show(
                    "This will permanently delete ALL backup and restore jobs — including their " +
                    "schedules, run history, and backup catalog entries. Compliance and " +
                    "restore-audit records are kept. Active workers finish their current run; " +
                    "no new runs start.\n\nThis cannot be undone. Continue?",
                    "Delete all jobs", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                using var conn = VelocityDb.Open();

                // Enable FK constraints for this connection.
                using (var fkCmd = conn.CreateCommand())
                {
                    fkCmd.CommandText = "PRAGMA foreign_keys=ON;";
                    fkCmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM jobs;";
                    cmd.ExecuteNonQuery();
                }

                ThemedMessageBox.Show(
                    "All jobs deleted. Restart Velocity to refresh the job list.",
                    "Done", MessageBoxButton.OK, MessageBoxImage.Information);
                // Closes with a true result after the delete, the same as Save.
                Close(true);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    $"Could not delete jobs:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Purge all execution logs (run_perf, run_stage, run_log, run_milestones, executions, spool).
        /// Requires confirmation.</summary>
        private void OnPurgeAllLogs(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show(
                    "This will permanently remove all run logs, execution records, cargo manifests, " +
                    "and performance telemetry (run_perf / run_stage). Job definitions and settings are " +
                    "not affected.\n\nThis cannot be undone. Continue?",
                    "Purge all logs", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                using var conn = VelocityDb.Open();
                foreach (var table in new[] { "run_perf", "run_stage", "run_log", "run_milestones", "executions", "spool" })
                {
                    try
                    {
                        using var cmd = conn.CreateCommand();
                        // The table names come only from the fixed array above. Each delete has
                        // its own catch, so a missing table does not stop the rest.
                        cmd.CommandText = $"DELETE FROM {table};";
                        cmd.ExecuteNonQuery();
                    }
                    catch { /* table may not exist on older deployments — skip */ }
                }
                ThemedMessageBox.Show("All logs purged.", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
                Close(true);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Could not purge logs:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -- save / cancel ------------------------------------------------

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var wsDb = VelocityPaths.WorkspaceDb;

            // worker.max — 1..5, single digit.
            SettingsStore.Set(wsDb, "worker.max", ClampWorkers(TxtMaxWorkers.Text).ToString());

            ViewModel.Save(wsDb);

            // If the staging path the admin typed can't actually be used (doesn't exist, no rights),
            // say so rather than discovering it on the next backup.
            var typed = (ViewModel.TempPath ?? "").Trim();
            // ViewModel.Save above has already stored the path; this check only warns. It creates
            // the folder as a side effect.
            if (typed.Length > 0 && !IsWritableFolder(typed))
                ThemedMessageBox.Show(
                    "The temp / staging folder you entered can't be created or written to, so Velocity " +
                    "will use its default staging location instead:\n\n" + VelocityPaths.Staging,
                    "Velocity", MessageBoxButton.OK, MessageBoxImage.Warning);

            // The autostart checkbox drives the service's SCM start type directly. Only touch the
            // SCM when the value actually CHANGED, so simply saving other settings never needs
            // admin rights or fails on its own.
            if (ViewModel.StartWithWindows != _startWithWindowsAtLoad)
            {
                var (ok, err) = WindowsServiceManager.SetStartWithWindows(ViewModel.StartWithWindows);
                // A failure is not reported when the service is not installed.
                if (!ok && WindowsServiceManager.GetState() != VelocityServiceState.NotInstalled)
                    ThemedMessageBox.Show($"Couldn't change the service startup type:\n\n{err}", "Velocity", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Updated even when the change failed, so another Save in this session does not
                // retry it.
                _startWithWindowsAtLoad = ViewModel.StartWithWindows;
            }

            // Restore confirmations
            SettingsStore.SetBool(wsDb, "restore.allow_partial",
                ChkAllowPartialRestore.IsChecked == true);
            // A non-integer, zero or negative entry is stored as 365 days.
            if (!int.TryParse((TxtComplianceRetention.Text ?? "").Trim(), out int ret) || ret < 1) ret = 365;
            SettingsStore.Set(wsDb, "compliance.retention_days", ret.ToString());

            // Email (SMTP)
            SettingsStore.Set(wsDb, K_SmtpSender, TxtSmtpSender.Text.Trim());
            SettingsStore.Set(wsDb, K_SmtpHost, TxtSmtpHost.Text.Trim());
            // The port is stored exactly as typed. Only the test send substitutes 587 for an
            // unusable value.
            SettingsStore.Set(wsDb, K_SmtpPort, TxtSmtpPort.Text.Trim());
            SettingsStore.Set(wsDb, K_SmtpUser, TxtSmtpUser.Text.Trim());
            SettingsStore.SetBool(wsDb, K_SmtpTls, ChkSmtpTls.IsChecked == true);

            // Clear any password value left in the settings store; the secret lives in CredentialStore.
            SettingsStore.Set(wsDb, K_SmtpPw, "");

            if (_smtpPasswordChanged)
            {
                if (!string.IsNullOrEmpty(PwSmtp.Password))
                    CredentialStore.Save(K_SmtpPw, PwSmtp.Password);
                else
                    CredentialStore.Delete(K_SmtpPw);
            }

            // Security
            if (_appPasswordChanged)
            {
                var newPw     = PwAppPassword.Password;
                var confirmPw = PwAppPasswordConfirm.Password;
                if (newPw != confirmPw)
                {
                    ThemedMessageBox.Show("The two passwords do not match. Please re-enter them.",
                        "Password mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // This return leaves the dialog open, but the settings written above this
                    // point are already stored. The colour, theme and performance settings below
                    // are not saved on this attempt.
                    return;
                }
                AppLock.Set(newPw);
            }
            // branding colours — validate each "#RRGGBB"/"#AARRGGBB", falling back to the app default.
            foreach (var (key, _, fallback) in ThemeColors.Editable)
            {
                if (!_colorRows.TryGetValue(key, out var row)) continue;
                var text = (row.Box.Text ?? "").Trim();
                // An empty or malformed entry is stored as the shipped fallback, so the setting
                // always holds a parseable colour.
                if (!IsValidHex(text)) text = fallback;
                SettingsStore.Set(wsDb, "theme.color." + key, text);
            }

            // Theme & performance
            SettingsStore.Set(wsDb, "theme.mode", _previewMode);
            // Persist the application-colour overrides for the previewed mode only.
            foreach (var (key, _) in ThemeColors.AppEntries)
            {
                if (!_appColorRows.TryGetValue(key, out var row)) continue;
                var text = (row.Box.Text ?? "").Trim();
                if (!IsValidHex(text)) text = ThemeColors.AppDefault(_previewMode, key);
                SettingsStore.Set(wsDb, $"theme.app.{_previewMode}.{key}", text);
            }

            // Falls back to "auto" when neither On nor Off is checked.
            var perf = RbPerfOn.IsChecked == true ? "on" : RbPerfOff.IsChecked == true ? "off" : "auto";
            SettingsStore.Set(wsDb, "perf.mode", perf);
            // SetMode must precede ApplyToResources so the resources reflect the new mode.
            GraphicsCapability.SetMode(perf);
            GraphicsCapability.ApplyToResources();
            // Refresh the live palette.
            ThemeColors.Reload();
            ThemeColors.ApplyToResources();
            Close(true);
        }

        /// <summary>Reverts the process-wide theme to whatever's currently persisted, discarding any live-preview edits.</summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Any error is swallowed so that Cancel always closes the dialog.
            try { ThemeColors.Reload(); ThemeColors.ApplyToResources(); } catch { }
            Close(false);
        }

        // -- helpers ------------------------------------------------------

        /// <summary>Finds the first <see cref="Button"/> in <paramref name="panel"/> (searching nested panels) whose <c>Content</c> is the given plain string, and attaches the handler.</summary>
        private static void WireButton(Panel panel, string label, RoutedEventHandler handler)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(panel))
            {
                if (child is Button btn && btn.Content is string s && s == label)
                {
                    btn.Click += handler;
                    return;
                }
                if (child is Panel p) WireButton(p, label, handler);
            }
        }

        // -- email: SMTP --------------------------------------------------

        /// <summary>Seeds the SMTP defaults — port 587, TLS on — but only where no value exists
        /// yet, so a fresh install can send a test mail without the admin ever clicking Save,
        /// while stored choices are never touched.</summary>
        private static void SeedEmailDefaultsIfAbsent(string db)
        {
            // An empty stored value counts as absent, so a saved blank port is replaced by 587
            // each time the dialog opens.
            if (string.IsNullOrEmpty(SettingsStore.Get(db, K_SmtpPort, "")))
                SettingsStore.Set(db, K_SmtpPort, "587");
            if (string.IsNullOrEmpty(SettingsStore.Get(db, K_SmtpTls, "")))
                SettingsStore.SetBool(db, K_SmtpTls, true);
        }

        private async void OnTestEmail(object sender, RoutedEventArgs e)
        {
            var host = (TxtSmtpHost.Text ?? "").Trim();
            var senderAddress = (TxtSmtpSender.Text ?? "").Trim();
            var user   = (TxtSmtpUser.Text ?? "").Trim();
            // A non-numeric, zero or negative port falls back to 587 for the test only.
            var port   = int.TryParse((TxtSmtpPort.Text ?? "").Trim(), out var p) && p > 0 ? p : 587;
            var tls    = ChkSmtpTls.IsChecked == true;
            // An edited field is tested exactly as typed; otherwise the stored secret is used.
            // Nothing on the form is persisted by the test.
            var loginPwd = _smtpPasswordChanged
                ? (PwSmtp.Password ?? "")
                : (SafeGetSecret(K_SmtpPw) ?? "");

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(senderAddress))
            { SetEmailTestStatus("Enter at least a sender and SMTP host first.", false); return; }

            // Test mail goes to the sender address.
            var to = !string.IsNullOrWhiteSpace(senderAddress) ? senderAddress : user;
            if (string.IsNullOrWhiteSpace(to)) { SetEmailTestStatus("No address to send the test to — set the sender.", false); return; }

            var cfg = new Services.EmailSender.SmtpConfig { Host = host, Port = port, Sender = senderAddress, User = user, Password = loginPwd, UseTls = tls };
            BtnTestEmail.IsEnabled = false; SetEmailTestStatus("Sending test message…", null);
            // The send runs off the UI thread. After the await, execution resumes on the
            // dispatcher, so the controls below can be updated directly. The button stays disabled
            // until then, so sends never overlap.
            var (ok, err) = await System.Threading.Tasks.Task.Run(() => Services.EmailSender.TrySend(cfg, to, "Velocity test email",
                "This is a test message from Velocity (Settings → Email).\r\n\r\nIf you are reading this, the SMTP settings you entered can send mail.", isHtml: false));
            BtnTestEmail.IsEnabled = true;
            SetEmailTestStatus(ok ? $"Test email sent to {to}." : $"Failed: {err ?? "unknown error"}", ok);
        }

        private static string SafeGetSecret(string reference)
        {
            // Any failure reading the store is treated as "no secret", so the test goes out with
            // an empty password rather than throwing.
            try { return CredentialStore.Get(reference); } catch { return null; }
        }

        /// <summary>Shows a status line under the SMTP form — green = pass, red = fail, grey = working (ok == null).</summary>
        private void SetEmailTestStatus(string message, bool? ok)
        {
            if (TxtEmailTestStatus == null) return;
            TxtEmailTestStatus.Text = message;
            TxtEmailTestStatus.Foreground = ok == false ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
                : ok == true ? BrushFrom("GreenBrush", Color.FromRgb(0x22, 0xC5, 0x5E))
                : BrushFrom("Txt3Brush", Color.FromRgb(0x8A, 0x93, 0xA8));
            TxtEmailTestStatus.Visibility = Visibility.Visible;
        }

        // -- security: app password ----------------------------------------

        /// <summary>Adds a small "Turn off app lock" button right after the confirm field when a lock is already set, so the admin doesn't have to clear passwords manually.</summary>
        private void TryAddDisableLockButton()
        {
            // A failure only costs the button and never aborts building the dialog.
            try
            {
                var btn = new Button
                {
                    Content             = "Turn off app lock",
                    Margin              = new Thickness(0, 12, 0, 0),
                    Padding              = new Thickness(14, 6, 14, 6),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Cursor              = Cursors.Hand,
                };
                if (TryFindResource("DialogSecondaryButton") is Style style)
                    btn.Style = style;
                btn.Click += OnDisableAppLock;

                // Splice in right after the confirm-password field's own row.
                if (LogicalTreeHelper.GetParent(PwAppPasswordConfirm) is StackPanel panel)
                {
                    // Puts the button directly under the confirm field in the Security panel, so
                    // it does not end up after the panel's other content.
                    var idx = panel.Children.IndexOf(PwAppPasswordConfirm);
                    if (idx >= 0) panel.Children.Insert(idx + 1, btn);
                    else panel.Children.Add(btn);
                }
                else
                {
                    // Confirm field's parent isn't a StackPanel (e.g. a wrapper Border) — find one up the tree.
                    var parent = FindStackAncestor(PwAppPasswordConfirm);
                    parent?.Children.Add(btn);
                }
            }
            catch { }
        }

        private void OnDisableAppLock(object sender, RoutedEventArgs e)
        {
            if (ThemedMessageBox.Show(
                "Remove the app lock? Velocity will stop asking for a password at startup until you set a new one.",
                "Turn off app lock", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            AppLock.Clear();
            PwAppPassword.Clear();
            PwAppPasswordConfirm.Clear();
            _appPasswordChanged = false;   // don't let a later Save() re-set a cleared lock
            PwAppPassword.ToolTip        = null;
            PwAppPasswordConfirm.ToolTip = null;

            // Remove this button itself — it's now useless since there's no lock to disable.
            if (sender is Button b && b.Parent is Panel parent) parent.Children.Remove(b);

            ThemedMessageBox.Show(
                "App lock removed. You can set a new one any time under Security.",
                "Velocity", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Walks up the logical tree from <paramref name="d"/> until it reaches a StackPanel.</summary>
        private static StackPanel FindStackAncestor(DependencyObject d)
        {
            for (; d != null; d = LogicalTreeHelper.GetParent(d))
                if (d is StackPanel sp) return sp;
            return null;
        }

        // 1..5, single digit. Anything that isn't a clean integer falls back to the default.
        private static int ClampWorkers(string raw)
        {
            // Empty, whitespace or non-numeric input gives 3. For example, "7" gives 5 and "0"
            // gives 1.
            if (!int.TryParse((raw ?? "").Trim(), out var n)) n = 3;
            return Math.Clamp(n, 1, 5);
        }

        /// <summary>True if we can create <paramref name="path"/> and put a file in it — i.e. the folder staging will actually be pointed at is usable.</summary>
        private static bool IsWritableFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                // The GUID makes the probe name unique, so it never overwrites an existing file. A
                // probe that cannot be deleted still counts as writable.
                var probe = Path.Combine(path, ".Velocity_write_test_" + Guid.NewGuid().ToString("n"));
                File.WriteAllText(probe, string.Empty);
                try { File.Delete(probe); } catch { }
                return true;
            }
            catch { return false; }
        }
        /// <summary>Validates a "#RRGGBB" or "#AARRGGBB" string.</summary>
        private static bool IsValidHex(string s)
        {
            // For example, "#FF00FFA3" and "#22C55E" pass, while "22C55E", "#12345" and "#GG0000"
            // fail.
            if (string.IsNullOrWhiteSpace(s) || s[0] != '#') return false;
            int digits = s.Length - 1;
            if (digits != 6 && digits != 8) return false;
            for (int i = 1; i < s.Length; i++)
                if (!Uri.IsHexDigit(s[i])) return false;
            return true;
        }

        // -- theme helpers --------------------------------------------------

        /// <summary>Pull a brush out of the app's resource dictionary, falling back to a literal only if that key is absent.</summary>
        private static Brush BrushFrom(string key, Color fallback)
        {
            // A themed brush comes from shared resources and may be frozen, so callers must
            // replace it rather than modify it.
            if (Application.Current?.TryFindResource(key) is Brush themed) return themed;
            var brush = new SolidColorBrush(fallback);
            brush.Freeze();
            return brush;
        }

        private static FontFamily FontFrom(string key)
        {
            if (Application.Current?.TryFindResource(key) is FontFamily themed) return themed;
            // Falls back to Consolas for keys containing "Mono" and to Segoe UI for any other key.
            return new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
        }

        /// <summary>Hex presets for the colour swatch picker.</summary>
        private static readonly string[] PalettePresets = [
            // Row 1 — greens + warm anchors
            "#FF00FFA3","#FF3CF0B0","#FF22C55E","#FF16A34A","#FFFFD166","#FFFFC857","#FFFFB020","#FFF59E0B",
            // Row 2 — warm + cool
            "#FFFF8AA0","#FFFF6B81","#FFEF4444","#FFF43F5E","#FF60A5FA","#FF38BDF8","#FF3B82F6","#FF0EA5E9",
            // Row 3 — purple/magenta + monochrome
            "#FFC084FC","#FFA855F7","#FF8B5CF6","#FFBD00FF","#FFEAEEF8","#FFB9C2D6","#FF8A93A8","#FF5A6377",
            // Row 4 — monochrome ramp continued
            "#FF2A3142","#FF161B29","#FF0A0D16","#FFFFFFFF",
        ];
    }
}
