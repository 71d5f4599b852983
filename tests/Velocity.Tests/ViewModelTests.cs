/*
 * Checks view-model rules without creating any window. SchedulerViewModel builds a one-line
 * summary from the frequency, the weekdays or month days, and the times, and raises
 * PropertyChanged for Summary on each edit. SourcePickerViewModel's Validate depends on the mode
 * and the database choice. SystemSettingsViewModel normalises its values and round-trips them
 * through SettingsStore. The last test builds MainViewModel without its constructor, injects a
 * store and a writer by reflection, and checks that an exported job configuration imports as a new
 * job whose own export is identical.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity.Tests;

/// <summary>The dialogs' view-model rules that load no WPF type.</summary>
public class ViewModelTests
{
    [Fact]
    public void Scheduler_summary_follows_frequency_days_and_times()
    {
        var vm = new SchedulerViewModel();
        // The defaults are weekly on Mon, Wed and Fri with two times: the first time is shown, and
        // "+1" counts the other.
        Assert.Equal("weekly Mon,Wed,Fri · 15:00 +1", vm.Summary);

        int raised = 0;
        // Counts only Summary notifications, to show that each of the five edits below raises
        // exactly one.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Summary)) raised++; };
        // Removing the first time leaves only 19:00, so the "+1" goes away.
        vm.Times.RemoveAt(0);
        vm.Weekdays[0].IsOn = false;
        Assert.Equal("weekly Wed,Fri · 19:00", vm.Summary);
        // In nth mode the summary becomes the ordinal and weekday in lower case, and the weekday
        // list is no longer shown.
        vm.IsNth = true;
        vm.Ordinal = "Last";
        vm.NthWeekday = "Sunday";
        Assert.Equal("last sunday · 19:00", vm.Summary);
        // Five edits give five notifications: the time, the weekday, IsNth, Ordinal and
        // NthWeekday.
        Assert.Equal(5, raised);
    }

    [Fact]
    public void Scheduler_summary_edges_and_ignored_radio_writes()
    {
        var vm = new SchedulerViewModel();
        // All seven days on show as "all", and all off show as a dash.
        foreach (var d in vm.Weekdays) d.IsOn = true;
        Assert.StartsWith("weekly all ·", vm.Summary);
        foreach (var d in vm.Weekdays) d.IsOn = false;
        Assert.StartsWith("weekly — ·", vm.Summary);

        // A radio button writing false (another one was checked) leaves the frequency alone.
        vm.IsWeekly = false;
        // Frequency keeps its capitalised name, while the summary shows it in lower case.
        Assert.Equal("Weekly", vm.Frequency);

        vm.IsMonthly = true;
        Assert.StartsWith("monthly — ·", vm.Summary);
        // Up to four chosen days are listed one by one; a fifth switches the summary to a count,
        // "5 days".
        foreach (var d in vm.MonthDays.Take(4)) d.IsOn = true;
        Assert.StartsWith("monthly 1,2,3,4 ·", vm.Summary);
        vm.MonthDays[4].IsOn = true;
        Assert.StartsWith("monthly 5 days ·", vm.Summary);

        vm.IsDaily = true;
        // With no times, the summary ends in the separator followed by a trailing space.
        vm.Times.Clear();
        Assert.Equal("daily · ", vm.Summary);
    }

    [Fact]
    public void Source_picker_validate_needs_a_database_choice_for_sql_server()
    {
        // A new picker starts in database mode with no databases listed, so Validate fails until
        // one is checked.
        var vm = new SourcePickerViewModel();
        Assert.True(vm.IsDatabaseMode);
        Assert.False(vm.Validate());

        vm.Databases.Add(new DbChoice("Sales") { IsChecked = true });
        Assert.True(vm.Validate());
        vm.Databases[0].IsChecked = false;
        Assert.False(vm.Validate());
        // SelectAllDatabases satisfies Validate even when no listed database is checked.
        vm.SelectAllDatabases = true;
        Assert.True(vm.Validate());

        vm.SelectAllDatabases = false;
        // Files mode needs no database choice, so Validate passes with none selected.
        vm.IsFilesMode = true;
        Assert.True(vm.Validate());
    }
}

/// <summary>
/// Shares the workspace collection, and WorkspaceFixture.NewDb gives each test its own database.
/// </summary>
[Collection("workspace")]
public class SettingsViewModelTests
{
    private readonly WorkspaceFixture _ws;
    public SettingsViewModelTests(WorkspaceFixture ws) { _ws = ws; }

    [Fact]
    public void System_settings_save_and_load_through_the_settings_store()
    {
        var db = _ws.NewDb();
        new SystemSettingsViewModel
        {
            // The default staging path with a trailing separator still counts as the default.
            TempPath = VelocityPaths.Staging + Path.DirectorySeparatorChar,
            ThrottleMbps = " 25 ",
            StartWithWindows = false,
            MinimizeToTray = false,
        }.Save(db);
        // The default staging folder is stored as "use the default".
        Assert.Equal("", SettingsStore.Get(db, SystemSettingsViewModel.KeyTempPath));
        // Whitespace around the throttle is trimmed before it is stored.
        Assert.Equal("25", SettingsStore.Get(db, SystemSettingsViewModel.KeyThrottle));

        var back = new SystemSettingsViewModel();
        back.Load(db);
        // Loading the stored empty path gives back the default staging folder.
        Assert.Equal((VelocityPaths.Staging, "25", false, false),
                     (back.TempPath, back.ThrottleMbps, back.StartWithWindows, back.MinimizeToTray));
    }

    [Fact]
    public void System_settings_load_normalises_bad_stored_values()
    {
        var db = _ws.NewDb();
        var vm = new SystemSettingsViewModel();
        // A negative stored throttle and a non-numeric one both load as "0".
        foreach (var bad in new[] { "-5", "abc" })
        {
            SettingsStore.Set(db, SystemSettingsViewModel.KeyThrottle, bad);
            vm.Load(db);
            Assert.Equal("0", vm.ThrottleMbps);
        }
        // A blank stored path loads as the default staging folder.
        SettingsStore.Set(db, SystemSettingsViewModel.KeyTempPath, "  ");
        vm.Load(db);
        Assert.Equal(VelocityPaths.Staging, vm.TempPath);

        // A path other than the default is stored as written, and a negative throttle typed in is
        // saved as "0".
        vm.TempPath = "/srv/velocity-staging";
        vm.ThrottleMbps = "-1";
        vm.Save(db);
        Assert.Equal("/srv/velocity-staging", SettingsStore.Get(db, SystemSettingsViewModel.KeyTempPath));
        Assert.Equal("0", SettingsStore.Get(db, SystemSettingsViewModel.KeyThrottle));
    }

    /// <summary>The store's export behind the view-model; the job rows (WPF brushes) stay empty.</summary>
    private sealed class ExportOnly(IJobStore store) : IJobStore
    {
        /// <summary>
        /// No job rows are returned, so nothing builds the worker rows; GetJobConfig passes
        /// straight through to the real store.
        /// </summary>
        public IReadOnlyList<JobInfo> GetJobs() => Array.Empty<JobInfo>();
        public JobConfig? GetJobConfig(long jobId) => store.GetJobConfig(jobId);
    }

    /// <summary>The window's MainViewModel on a store and writer, without its constructor, whose worker rows need WPF.</summary>
    private static MainViewModel ViewModel(IJobStore store, IJobWriter writer)
    {
        // GetUninitializedObject runs no constructor or field initialiser, so only the three
        // fields set below hold values, and the import path used here must rely on no others.
        var vm = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        // The names must match MainViewModel's private fields exactly: GetField returns null for
        // an unknown name, and SetValue on that null throws.
        foreach (var (f, v) in new (string, object)[] { ("_store", new ExportOnly(store)), ("_writer", writer), ("<Jobs>k__BackingField", new ObservableCollection<JobViewModel>()) })
            typeof(MainViewModel).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, v);
        return vm;
    }

    [Fact]
    public void A_renamed_job_exports_its_configuration_and_a_backup_or_restore_job_imports_as_it_was()
    {
        var db = _ws.NewDb();
        var w = new SqliteJobWriter(db);
        long id = w.CreateJob(new JobDraft
        {
            Name = "Docs", DataKind = "file",
            Source = new EndpointSpec { ProviderId = "local", Name = "Docs", Config = { ["paths"] = "[]" } },
        });
        w.AddDestination(id, new EndpointSpec { ProviderId = "ftp", Name = "Box", Config = { ["root"] = "/b" } }, "destination");
        w.SaveSettings(id, new SettingsSpec { CompressionLevel = 9, ChunkSizeMb = 500, RetentionDays = 14, VerifyAfter = true });
        w.SaveSchedule(id, new ScheduleSpec { Frequency = "weekly", WeekdaysMask = 21, Times = { "19:00:00" }, Email = "ops@example.com" });
        // The job is renamed after creation, so the export must carry the new name rather than the
        // draft's.
        w.RenameJob(id, "Docs nightly");

        IJobStore store = new SqliteJobStore(db);
        var cfg = store.GetJobConfig(id)!;
        // The exported configuration uses snake_case members, and the settings come back as saved.
        Assert.Equal(("Docs nightly", "file", 9, 500, 14), (cfg.name, cfg.data_kind, cfg.settings.compression_level, cfg.settings.chunk_size_mb, cfg.settings.retention_days));
        Assert.Equal("[]", cfg.source!.config["paths"]);
        Assert.Equal("/b", Assert.Single(cfg.destinations).config["root"]);
        Assert.Equal(("weekly", 21, "ops@example.com"), (cfg.schedule!.frequency, cfg.schedule.weekdays_mask, cfg.schedule.email));
        Assert.Equal(new[] { "19:00:00" }, cfg.schedule.times);
        // An unknown job exports the empty default configuration.
        Assert.Equal("Imported job", store.GetJobConfig(id + 1000)!.name);

        // A restore job: the archive it restores and its "Restore to" target.
        long restore = w.CreateJob(new JobDraft
        {
            Name = "Docs back", Direction = "restore", DataKind = "file",
            Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["archivePath"] = "/b/docs.7z" } },
        });
        // The restore job gets its single "Restore to" target through SetDestination, where the
        // first job used AddDestination.
        w.SetDestination(restore, new EndpointSpec { ProviderId = "local", Config = { ["path"] = "/srv/restored" } }, "destination");

        // As the window exports (the store's configuration as JSON) and imports it (a new job through the view-model).
        var vm = ViewModel(store, w);
        foreach (var job in new[] { id, restore })
        {
            var json = JsonSerializer.Serialize(store.GetJobConfig(job));
            // Round-trips the configuration through JSON as an exported file would, then imports
            // it as a new job; the next line compares the new job's export with the original text,
            // so every field must survive.
            long imported = vm.ImportConfig(JsonSerializer.Deserialize<JobConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
            Assert.Equal(json, JsonSerializer.Serialize(store.GetJobConfig(imported)));
        }
    }
}
