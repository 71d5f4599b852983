using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velocity.Services.RemoteTasks;

namespace Velocity.Dialogs;

/// <summary>
/// Where a client decides what CalbeTor is allowed to do on their machine, and reads back what it did.
/// </summary>
public sealed class RemoteTasksWindow : Window
{
    /// <summary>
    /// Every field is preformatted display text. The grid columns bind to these names through
    /// nameof.
    /// </summary>
    public sealed record Row(string When, string Task, string What, string Result, string Reason);

    private readonly CheckBox _maintenance;
    private readonly CheckBox _scripts;
    private readonly TextBlock _status;
    private readonly ListView _list;
    private readonly TextBlock _waiting;

    public RemoteTasksWindow()
    {
        _maintenance = new CheckBox { Margin = new Thickness(0, 6, 0, 0) };
        _scripts = new CheckBox { Margin = new Thickness(0, 6, 0, 0) };
        _status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _list = new ListView { Margin = new Thickness(0, 6, 0, 0), MinHeight = 220 };
        _waiting = new TextBlock
        {
            Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 4, 0, 0),
        };

        Title = "Remote tasks";
        Width = 860;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = "CalbeTor can send signed maintenance tasks to this machine through Velocity. "
                 + "Velocity runs a task only if it carries CalbeTor's signature, names this machine "
                 + "and is within its time window. Every task is recorded here and in the Windows "
                 + "Application event log (source Velocity).",
            TextWrapping = TextWrapping.Wrap,
        });

        _maintenance.Content = new TextBlock
        {
            Text = "Allow maintenance actions "
                 + "(update Velocity, restart the Velocity service, send diagnostics, re-check the licence)",
            TextWrapping = TextWrapping.Wrap,
        };
        _scripts.Content = new TextBlock
        {
            Text = "Allow custom PowerShell scripts from CalbeTor. Scripts run as SYSTEM on this computer. "
                 + "Leave this off unless you want CalbeTor to be able to run its own scripts here.",
            TextWrapping = TextWrapping.Wrap,
        };

        // Keep the wrapped tick-box text inside the window's client area, so the switches
        // stay clickable no matter how narrow the window has been dragged.
        SizeChanged += (_, _) =>
        {
            // The floor of 300 applies below a width of 390. At the default width of 860 the text
            // wraps at 770.
            var wrapWidth = Math.Max(300, ActualWidth - 90);
            ((TextBlock)_maintenance.Content).MaxWidth = wrapWidth;
            ((TextBlock)_scripts.Content).MaxWidth = wrapWidth;
        };

        // The boxes start from the stored settings, so Save with no changes writes the same values
        // back.
        _maintenance.IsChecked = RemoteTaskSettings.AllowMaintenance;
        _scripts.IsChecked = RemoteTaskSettings.AllowScripts;
        top.Children.Add(_maintenance);
        top.Children.Add(_scripts);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var save = new Button { Content = "Save", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 8, 0) };
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(16, 5, 16, 5) };
        save.Click += (_, _) => Save();
        refresh.Click += (_, _) => LoadHistory();
        actions.Children.Add(save);
        actions.Children.Add(refresh);
        top.Children.Add(actions);
        top.Children.Add(_status);

        top.Children.Add(new TextBlock { Text = "History", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 0) });
        top.Children.Add(_waiting);

        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "When", Width = 140, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Row.When)) });
        view.Columns.Add(new GridViewColumn { Header = "Task", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Row.Task)) });
        view.Columns.Add(new GridViewColumn { Header = "What", Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Row.What)) });
        view.Columns.Add(new GridViewColumn { Header = "Result", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Row.Result)) });
        view.Columns.Add(new GridViewColumn { Header = "Note", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(Row.Reason)) });
        _list.View = view;
        root.Children.Add(_list);

        Content = root;
        // History is read once on opening. After that, only Refresh reloads it.
        LoadHistory();
    }

    void Save()
    {
        var scripts = _scripts.IsChecked == true;
        // The consent prompt appears only when scripts go from off to on. Re-saving with scripts
        // already on does not prompt, and switching them off never does.
        if (scripts && !RemoteTaskSettings.AllowScripts)
        {
            // Letting a stranger run a script as SYSTEM is the one switch that deserves more than a tick.
            var consent = MessageBox.Show(
                this,
                "Allow CalbeTor to run custom PowerShell scripts on this computer as SYSTEM?\n\n"
                + "Only scripts signed by CalbeTor and addressed to this computer are run, and each one "
                + "is recorded. You can switch this off again at any time.",
                "Allow custom scripts",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (consent != MessageBoxResult.Yes)
            {
                // Declining returns before anything is stored, so a maintenance change made in the
                // same click is not saved either.
                _scripts.IsChecked = false;
                return;
            }
        }

        try
        {
            // Passes the script choice read before the prompt. By this point that choice is either
            // unchanged, off, or explicitly confirmed.
            RemoteTaskSettings.Set(_maintenance.IsChecked == true, scripts);
            _status.Foreground = Brushes.SeaGreen;
            // Both messages read the stored settings back rather than the tick boxes, so they show
            // what the store now holds.
            _status.Text = $"Saved {DateTime.Now:HH:mm:ss}. "
                         + $"Maintenance actions: {(RemoteTaskSettings.AllowMaintenance ? "allowed" : "off")}. "
                         + $"Custom scripts: {(RemoteTaskSettings.AllowScripts ? "allowed" : "off")}. "
                         + $"Applies to the next task.";

            MessageBox.Show(
                this,
                "Saved.\n\n"
                + $"Maintenance actions: {(RemoteTaskSettings.AllowMaintenance ? "allowed" : "off")}\n"
                + $"Custom PowerShell scripts: {(RemoteTaskSettings.AllowScripts ? "allowed" : "off")}",
                "Remote tasks", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The client machine is locked down and this window is not elevated, so say so plainly
            // with a way to fix it rather than a raw exception.
            _status.Foreground = Brushes.Firebrick;
            _status.Text = "Only an administrator can change this. Close Velocity, right-click it, "
                         + "choose 'Run as administrator', and try again.";
            // Puts the tick boxes back to the stored values so the window does not show a choice
            // that was never saved.
            _maintenance.IsChecked = RemoteTaskSettings.AllowMaintenance;
            _scripts.IsChecked = RemoteTaskSettings.AllowScripts;
        }
    }

    void LoadHistory()
    {
        var rows = new System.Collections.Generic.List<Row>();
        // Cleared on every load, so a waiting count from an earlier load does not linger after
        // Refresh.
        _waiting.Text = "";

        try
        {
            if (File.Exists(RemoteTaskSettings.HistoryFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(RemoteTaskSettings.HistoryFile));

                // "waiting" is optional. When it is absent or empty, the waiting line stays blank.
                if (doc.RootElement.TryGetProperty("waiting", out var waiting) && waiting.GetArrayLength() > 0)
                    _waiting.Text = $"{waiting.GetArrayLength()} scheduled task(s) waiting for their time.";

                // "history" is required, and a missing "history" throws. So does a missing Kind,
                // Title, Status or HandledUtc in any entry. The catch below reports it, and rows
                // parsed before the failure are still listed.
                foreach (var entry in doc.RootElement.GetProperty("history").EnumerateArray())
                {
                    var kind = entry.GetProperty("Kind").GetString() ?? "";
                    // An absent or non-string Action becomes null and is shown as empty text.
                    // Reason below is handled the same way.
                    var action = entry.TryGetProperty("Action", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;

                    rows.Add(new Row(
                        When: entry.GetProperty("HandledUtc").GetDateTime().ToLocalTime().ToString("d MMM yyyy HH:mm"),
                        Task: entry.GetProperty("Title").GetString() ?? "",
                        What: kind == "script" ? "PowerShell script" : kind == "action" ? action ?? "" : kind,
                        Result: entry.GetProperty("Status").GetString() ?? "",
                        Reason: entry.TryGetProperty("Reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : ""));
                }
            }
        }
        catch (Exception ex)
        {
            // This shares the status line with Save, so a read error replaces the last save
            // message.
            _status.Foreground = Brushes.Firebrick;
            _status.Text = "The history could not be read: " + ex.Message;
        }

        _list.ItemsSource = rows;
        // The placeholder is shown only when nothing at all was found. This includes a read that
        // failed before any row was added.
        if (rows.Count == 0 && _waiting.Text.Length == 0)
            _waiting.Text = "No remote tasks have reached this computer yet.";
    }
}
